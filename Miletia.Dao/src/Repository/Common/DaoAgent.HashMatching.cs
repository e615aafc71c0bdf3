/*
 * Read-only NHibernate queries over agents and their inventory: distinct-value lists for display,
 * point-of-service, BIOS, processor, memory and video card fields, plus lookups of agents by
 * repeater id, MAC addresses and generated or saved hash. GetConflictingAgent scans every
 * candidate from GetAllEnrollableWithHash and ranks the conflicts that ManagerCommon reports for
 * each one. GetAgentWithOnlyOneMacDifference relies on FindAllBySavedHash to find a single earlier
 * record. Every query runs through the inherited session, and the single-agent lookups return null
 * when no one agent fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Utils;
using Agent = Miletia.Common.Agent;
using Miletia.Common.Agent;

namespace Miletia.Dao.Repository.Common
{
    using Miletia.Manager.Common.Domain;
    using Miletia.Manager.Common.Domain.Inventory;
    using Miletia.Manager.Common.Domain.Config;
    using NHibernate.Criterion;

    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        /// <summary>
        /// Builds a distinct list of width-x-height strings from each agent's current display. Both
        /// numbers are cast to string and concatenated in SQL, so a 1920 by 1080 display yields
        /// "1920x1080". The inner join drops agents that have no current display.
        /// </summary>
        public virtual IList<string> GetAllDistinctDisplayResolution()
        {
            // Null placeholders: QueryOver only reads them inside the lambdas to bind the aliases,
            // never as values.
            AgentPoco agentPoco = null;
            DisplayPoco displayPoco = null;

            return session.QueryOver(() => agentPoco)
                .JoinAlias(() => agentPoco.DisplayCurrent, () => displayPoco)
                .Select(Projections.Distinct(
                    Projections.SqlFunction("concat", NHibernateUtil.String,
                        Projections.Cast(NHibernateUtil.String, Projections.Property<AgentPoco>(x => displayPoco.Width)),
                        Projections.Cast(NHibernateUtil.String, Projections.Constant("x")),
                        Projections.Cast(NHibernateUtil.String, Projections.Property<AgentPoco>(a => displayPoco.Height)))
                    )
                ).List<string>();
        }

        /// <summary>
        /// Distinct point-of-service manufacturers, skipping empty values and the literal text
        /// "null". Under SQL comparison rules, rows whose column is NULL fail both tests and are
        /// left out too.
        /// </summary>
        public IList<string> GetAllDistinctPosManufacturer()
        {
            return session.QueryOver<DevicePointOfServicePoco>()
                .Select(Projections.Distinct(Projections.Property<DevicePointOfServicePoco>(x => x.Manufacturer)))
                .Where(x => x.Manufacturer != "null")
                .And(x => x.Manufacturer != "")
                .List<string>();
        }

        /// <summary>
        /// Same filtering as the manufacturer list, applied to the device category.
        /// </summary>
        public IList<string> GetAllDistinctPosDeviceCategory()
        {
            return session.QueryOver<DevicePointOfServicePoco>()
                .Select(Projections.Distinct(Projections.Property<DevicePointOfServicePoco>(x => x.DeviceCategory)))
                .Where(x => x.DeviceCategory != "null")
                .And(x => x.DeviceCategory != "")
                .List<string>();
        }

        /// <summary>
        /// Same filtering again, applied to the model.
        /// </summary>
        public  IList<string> GetAllDistinctPosModel()
        {
            return session.QueryOver<DevicePointOfServicePoco>()
                .Select(Projections.Distinct(Projections.Property<DevicePointOfServicePoco>(x => x.Model)))
                .Where(x => x.Model != "null")
                .And(x => x.Model != "")
                .List<string>();
        }
        /// <summary>
        /// Return one agent from the RepeaterId.
        /// </summary>
        /// <param name="repeaterID">RepeaterId from the network informations</param>
        /// <returns>Agent found from this RepeaterId null if not found</returns>
        public virtual AgentPoco GetByRepeaterId(string repeaterID)
        {
            AgentPoco agent = null;

            // A null, empty or whitespace id skips the query and returns null.
            if (!String.IsNullOrWhiteSpace(repeaterID))
            {
                try
                {
                    agent =
                        session.QueryOver<AgentPoco>()
                            .Where(x => x.RepeaterID == repeaterID)
                            .SingleOrDefault();
                }
                catch (Exception ex)
                {
                    // SingleOrDefault throws when more than one row matches. Any exception here is
                    // logged as a warning and the method returns null, so callers see the same
                    // result as for no match.
                    Logger.GetLogger(this).Warn("Too much agent found by RepeaterId: " + repeaterID, ex);
                }
            }


            return agent;
        }

        /// <summary>
        /// Return an IList of Agent matching the MAC list given as parameter.
        /// </summary>
        /// <param name="macAddresses">the list of MAC addresses</param>
        /// <returns>list of AgentPoco matching one of the address given in macAddresses</returns>
        public virtual IList<AgentPoco> GetByMacs(IList<string> macAddresses)
        {
            NetworkPoco networkPoco = null;
            // The join yields one row per matching network, so an agent with two of the listed
            // MACs comes back twice. Distinct then collapses the repeats in memory before the list
            // is returned.
            return InitQuery()
                .JoinAlias(a => a.Networks, () => networkPoco)
                .WhereIn(() => networkPoco.MacAddress, macAddresses)
                .List()
                .Distinct()
                .ToList()
                ;
        }

        /// <summary>
        /// Candidates for hash matching: agents that have a generated hash and carry no duplication
        /// reason at all.
        /// </summary>
        public virtual IList<AgentPoco> GetAllEnrollableWithHash()
        {
            return session.QueryOver<AgentPoco>()
                .Where(x => x.GeneratedHash != null)
                .Where(x => x.DuplicationReason == DuplicationReason.None)
                .List();
        }

        public virtual AgentPoco FindByHash(string hash)
        {
            AgentPoco agent = null;
            // A null or blank hash, or one starting with the text of the empty GUID, returns null
            // without querying.
            if (!String.IsNullOrWhiteSpace(hash) && !hash.StartsWith(Guid.Empty.ToString()))
            {
                try
                {
                    agent =
                        session.QueryOver<AgentPoco>()
                            .Where(x => x.GeneratedHash == hash)
                            .SingleOrDefault();
                }
                catch (Exception ex)
                {
                    // As with the repeater lookup, several matches end in a logged warning and a
                    // null result.
                    Logger.GetLogger(this).Warn("Too much agent found by GeneratedHash: " + hash, ex);
                }
            }

            return agent;
        }

        /// <summary>
        /// Counts agents flagged with any duplication reason.
        /// </summary>
        public Int32 CountMismatchedAgents()
        {
            return session.QueryOver<AgentPoco>()
                .Where(x => x.DuplicationReason != DuplicationReason.None)
                .RowCount();
        }

        /// <summary>
        /// Flagged agents whose saved hash equals the given one but whose generated hash now
        /// differs from it, oldest first.
        /// </summary>
        public virtual IList<AgentPoco> FindBySavedHash(string hash)
        {
            return session.QueryOver<AgentPoco>()
                .Where(x => x.GeneratedHash != x.SavedHash)
                .Where(x => x.SavedHash == hash)
                .Where(x => x.DuplicationReason != DuplicationReason.None)
                .OrderBy(x => x.CreateDate).Asc
                .List();
        }

        /// <summary>
        /// Every agent with this saved hash, whatever its flags, oldest first.
        /// </summary>
        public virtual IList<AgentPoco> FindAllBySavedHash(string hash)
        {
            return session.QueryOver<AgentPoco>()
                .Where(x => x.SavedHash == hash)
                .OrderBy(x => x.CreateDate).Asc
                .List();
        }

        public virtual AgentPoco GetAgentWithOnlyOneMacDifference(AgentIdentity agentIdentity, DuplicationReason reason)
        {
            AgentPoco agent = null;
            Boolean isConflictingReason = ManagerCommon.IsConflictingReason(reason);

            // Proceeds only for a changed hash whose reason is not a conflict, includes a MAC
            // mismatch and has no hostname mismatch; anything else returns null.
            if (agentIdentity.GeneratedHash != agentIdentity.SavedHash && !isConflictingReason && reason.HasFlag(DuplicationReason.MacAddressDoesNotMatch) && !reason.HasFlag(DuplicationReason.HostNameDoesNotMatch))
            {

                IList<AgentPoco> agents = FindAllBySavedHash(agentIdentity.SavedHash);

                // Requires exactly one earlier record with this saved hash, and that record must
                // itself be unflagged. Zero or several matches give null.
                if (agents.Count == 1 && agents[0].DuplicationReason == DuplicationReason.None)
                {
                    AgentPoco foundAgent = agents[0];
                    // Compares the two generated hashes directly. The record is accepted only if
                    // that comparison shows no hostname mismatch and reports an agent or
                    // client-integrity duplicate.
                    DuplicationReason tmpReason = ManagerCommon.GuessDuplicationReason(agentIdentity.GeneratedHash, foundAgent.GeneratedHash, false);
                    if (!tmpReason.HasFlag(DuplicationReason.HostNameDoesNotMatch))
                    {
                        if (tmpReason.HasFlag(DuplicationReason.AgentDuplicate) || tmpReason.HasFlag(DuplicationReason.ClientIntegrityDuplicate))
                        {
                            agent = foundAgent;
                        }
                    }
                }
            }

            return agent;
        }

        /// <summary>
        /// Returns the enrollable agent whose hash conflicts with the given one, preferring a
        /// hostname-and-MAC conflict or a duplicate over a hardware-only conflict. The optional
        /// hostname steers the choice when hostname resolution is enabled.
        /// </summary>
        public AgentPoco GetConflictingAgent(string generatedHash, out DuplicationReason conflictingReason, string hostname = null)
        {
            AgentPoco agentFound = null;
            // Assigned first so that every return path leaves the out parameter defined.
            conflictingReason = DuplicationReason.None;

            // A null or empty hash returns null with the reason left at None.
            if (!String.IsNullOrEmpty(generatedHash))
            {
                IList<AgentPoco> tmpAgents = GetAllEnrollableWithHash();

                if (tmpAgents != null)
                {
                    // Keeps only agents whose comparison counts as conflicting, together with the
                    // flags found for each, so the second pass needn't compare again.
                    IDictionary<AgentPoco, DuplicationReason> agentsToInspect = new Dictionary<AgentPoco, DuplicationReason>();
                    foreach (AgentPoco agent in tmpAgents)
                    {
                        if (agent != null)
                        {
                            Logger.GetLogger(this).Debug("Agent found : {0}", agent.AgentIdentifier);
                            DuplicationReason conflicts = ManagerCommon.GuessDuplicationReason(generatedHash, agent.GeneratedHash, false);
                            if (ManagerCommon.IsConflictingReason(conflicts))
                            {
                                agentsToInspect.Add(agent, conflicts);
                            }
                        }
                    }

                    if (agentsToInspect.Count != 0)
                    {
                        // The second pass fills two slots. The suspected slot takes hardware
                        // conflicts without a hostname mismatch. The found slot takes
                        // hostname-plus-MAC conflicts, or a plain duplicate as a fallback.
                        Boolean resolveWithHostNames = ManagerCommon.ResolveConflictsWithHostname;
                        AgentPoco suspected = null;
                        AgentPoco foundOne = null;
                        Boolean foundOneErrorHostname = false;

                        foreach (AgentPoco agent in agentsToInspect.Keys)
                        {
                            DuplicationReason reasons = agentsToInspect[agent];
                            Boolean hostnameError = reasons.HasFlag(DuplicationReason.HostNameDoesNotMatch);
                            Boolean conflictsWithMac = reasons.HasFlag(DuplicationReason.MacAddressDoesNotMatch);
                            Boolean isConflictedWithHardware = reasons.HasFlag(DuplicationReason.HardwareDuplicate);
                            Boolean isDuplication = reasons.HasFlag(DuplicationReason.AgentDuplicate) || reasons.HasFlag(DuplicationReason.ClientIntegrityDuplicate);

                            // With hostname resolution, an agent whose machine name differs from
                            // the given hostname always replaces the current suspect. The next
                            // branch lets any other hardware conflict fill the slot only while it
                            // is empty. Example: for hostname "PC1", an agent named "PC1" may fill
                            // the slot first, but a later agent named "PC2" overwrites it.
                            if (!hostnameError && isConflictedWithHardware && resolveWithHostNames && hostname != null && agent.MachineName != hostname)
                            {
                                suspected = agent;
                            }
                            else if (!hostnameError && isConflictedWithHardware && resolveWithHostNames && suspected == null)
                            {
                                suspected = agent;
                            }
                            else if (!resolveWithHostNames && !hostnameError && isConflictedWithHardware)
                            {
                                suspected = agent;
                            }

                            // With hostname resolution, an agent whose machine name equals the
                            // given hostname always takes the found slot. Other hostname-and-MAC
                            // conflicts take it only while it is empty or still held by the
                            // duplicate fallback.
                            if (hostnameError && conflictsWithMac && resolveWithHostNames && hostname != null && agent.MachineName == hostname)
                            {
                                foundOne = agent;
                            }
                            else if (hostnameError && conflictsWithMac && resolveWithHostNames && (foundOne == null || foundOneErrorHostname))
                            {
                                foundOne = agent;
                            }
                            else if (!resolveWithHostNames && hostnameError && conflictsWithMac)
                            {
                                foundOne = agent;
                            }
                            else if (foundOne == null && isDuplication)
                            {
                                foundOne = agent;
                                foundOneErrorHostname = true;
                            }
                        }
                        // The found slot wins over the suspect. For example, with one
                        // hardware-only conflict and one duplicate, the duplicate is returned.
                        agentFound = foundOne ?? suspected;
                    }
                }
            }

            return agentFound;
        }
        /// <summary>
        /// BIOS asset tags, filtered like the point-of-service lists: empty strings and the text
        /// "null" are excluded.
        /// </summary>
        public IList<string> GetAllDistinctBiosAssetTag()
        {
            return session.QueryOver<BiosPoco>().Select(Projections.Distinct(Projections.Property<BiosPoco>(x => x.AssetTag))).Where(x => x.AssetTag != "null").And(x => x.AssetTag != "").List<string>();
        }

        public IList<string> GetAllDistinctBiosType()
        {
            return session.QueryOver<BiosPoco>().Select(Projections.Distinct(Projections.Property<BiosPoco>(x => x.Type))).Where(x => x.Type != "null").And(x => x.Type != "").List<string>();
        }

        public IList<string> GetAllDistinctProcessorManufacturer()
        {
            return session.QueryOver<ProcessorPoco>().Select(Projections.Distinct(Projections.Property<ProcessorPoco>(x => x.Manufacturer))).Where(x => x.Manufacturer != "null").And(x => x.Manufacturer != "").List<string>();
        }

        /// <summary>
        /// Distinct positive frequencies, turned into strings with the invariant culture.
        /// </summary>
        public IList<string> GetAllDistinctProcessorFrequency()
        {
            return session.QueryOver<ProcessorPoco>().Select(Projections.Distinct(Projections.Property<ProcessorPoco>(x => x.Frequency))).Where(x => x.Frequency > 0).List<int>().ToList().ConvertAll(x => x.ToString(CultureInfo.InvariantCulture));
        }

        public IList<string> GetAllDistinctMemoryManufacturer()
        {
            // Here null is compared as a value, so QueryOver excludes NULL columns rather than the
            // text "null"; empty strings are dropped as well.
            return session.QueryOver<CardMemoryPoco>().Select(Projections.Distinct(Projections.Property<CardMemoryPoco>(x => x.Manufacturer))).Where(x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
        }

        public IList<string> GetAllDistinctMemoryModel()
        {
            return session.QueryOver<CardMemoryPoco>().Select(Projections.Distinct(Projections.Property<CardMemoryPoco>(x => x.Model))).Where(x => x.Model != null).And(x => x.Model != "").List<string>();
        }

        public IList<string> GetAllDistinctMemorySize()
        {
            // Distinct positive sizes, read as long and formatted with the invariant culture.
            return session.QueryOver<CardMemoryPoco>().Select(Projections.Distinct(Projections.Property<CardMemoryPoco>(x => x.Size))).Where(x => x.Size > 0).List<long>().ToList().ConvertAll(x => x.ToString(CultureInfo.InvariantCulture));
        }

        public IList<string> GetAllDistinctMemorySpeed()
        {
            return session.QueryOver<CardMemoryPoco>().Select(Projections.Distinct(Projections.Property<CardMemoryPoco>(x => x.Speed))).Where(x => x.Speed != null).And(x => x.Speed != "").List<string>();
        }

        public IList<string> GetAllDistinctMemoryType()
        {
            return session.QueryOver<CardMemoryPoco>().Select(Projections.Distinct(Projections.Property<CardMemoryPoco>(x => x.Type))).Where(x => x.Type != null).And(x => x.Type != "").List<string>();
        }

        public IList<string> GetAllDistinctVideoCardManufacturer()
        {
            return session.QueryOver<CardVideoPoco>().Select(Projections.Distinct(Projections.Property<CardVideoPoco>(x => x.Manufacturer))).Where(x => x.Manufacturer != null).And(x => x.Manufacturer != "").List<string>();
        }

        public IList<string> GetAllDistinctVideoCardMemory()
        {
            // Unlike the size and frequency lists, zero is kept. The values are formatted with the
            // current culture.
            return session.QueryOver<CardVideoPoco>().Select(Projections.Distinct(Projections.Property<CardVideoPoco>(x => x.MemoryQuantity))).And(x => x.MemoryQuantity >= 0).List<long>().ToList().ConvertAll<string>(x => x.ToString());
        }
    }
}
