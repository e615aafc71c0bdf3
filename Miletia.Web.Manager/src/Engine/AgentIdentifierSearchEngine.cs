using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using SystemHost = System;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Async;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Identity;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Models.Identity;
using Miletia.BaseConfiguration;
using NHibernate;
using System.Threading.Tasks;

namespace Miletia.Web.Manager.Engine
{
    /// <summary>
    /// All instance fields are readonly and set in the constructor. Calls therefore share only the
    /// DAOs, the logger and the hostname setting, and everything that links one call to the next
    /// lives in the database.
    /// </summary>
    public class AgentIdentifierSearchEngine
    {
        #region Constants

        private const String LoggerName = "AgentIdentifierSearchEngine";

        #endregion // Constants

        #region Readonly & Static Fields

        private readonly IDaoContext _daoContext;
        /// <summary>
        /// Older GUID form of a MAC address: the first three groups are all zeros, the 12 captured
        /// hex digits span the fourth group and the first eight digits of the fifth, and the last
        /// four digits are zeros. IsMacAddressAsGuid reads the captured bytes in reverse order.
        /// </summary>
        private static readonly Regex Regex_MacAddressAsGuid_Old = new Regex("[0]{8}-[0]{4}-[0]{4}-(?<RevertedMacAddress>[0-9A-Fa-f]{4}-[0-9A-Fa-f]{8})[0]{4}");
        /// <summary>
        /// Newer GUID form: the MAC address's 12 hex digits fill the first and second groups and
        /// the rest of the GUID is zeros. For example, 001a2b3c-4d5e-0000-0000-000000000000 yields
        /// 00:1A:2B:3C:4D:5E. This form is tried first, so a GUID that fits both patterns is read
        /// this way.
        /// </summary>
        private static readonly Regex Regex_MacAddressAsGuid_New = new Regex(@"(?<MacAddress>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4})-[0]{4}-[0]{4}-[0]{12}");

        private readonly DaoAgent _daoAgent;
        private readonly DaoAgentIdentity _daoAgentIdentity;
        /// <summary>
        /// A singleton. In this class it is used only to send landing page notifications for
        /// identities left in failure.
        /// </summary>
        private readonly AsyncRequestEngine _asyncEngine;

        #endregion // Readonly & Static Fields

        #region Fields
        private readonly ILogger _logger;
        /// <summary>
        /// Read once at construction, so a later change to the setting is not seen by this
        /// instance. It is passed to FindBestAgentIdentifierFromNetworkCards, where it changes
        /// which conflict types its second and third passes accept.
        /// </summary>
        private readonly Boolean _resolveConflictsWithHostname;
        #endregion // Fields

        #region Constructor

        /// <summary>
        /// Both DAOs come from the same context. That context's ReadOnly flag is cleared by
        /// RetrieveFrom and RunAutoDiagnostic before they write through these DAOs.
        /// </summary>
        public AgentIdentifierSearchEngine(IDaoContext daoContext)
        {
            _daoContext = daoContext;
            _daoAgent = _daoContext.Create<DaoAgent>();
            _daoAgentIdentity = _daoContext.Create<DaoAgentIdentity>();
            _asyncEngine = AsyncRequestEngine.Instance;
            _logger = Logger.GetLogger(this, LoggerName);
            _resolveConflictsWithHostname = ManagerCommon.ResolveConflictsWithHostname;
        }

        #endregion // Constructor

        #region Public methods

        /// <summary>
        /// Dispatches on revision. "rev-1" on the wrapper or on its embedded identity uses the
        /// legacy search, which throws when it cannot build a search key. An extended wrapper with
        /// a "rev-2" identity uses full matching. Any other revision on an extended wrapper is
        /// logged and yields Guid.Empty. A plain wrapper's identifier is returned only if a stored
        /// identity with that identifier exists, and nothing is created. A null wrapper throws
        /// ArgumentNullException.
        /// </summary>
        public Guid RetrieveFrom(Wrapper wrapper, Boolean allowCreateEntry)
        {
            if (wrapper == null) {
                throw new ArgumentNullException("wrapper");
            }

            var retrievedAgentIdentifier = Guid.Empty;
            var extendedWrapper = wrapper as ExtendedWrapper;

            // Either the outer wrapper or the identity inside an extended wrapper can mark the
            // payload as first revision, and both cases route to the legacy search.
            if (wrapper.Revision == "rev-1" || (extendedWrapper != null && extendedWrapper.AgentIdentity.Revision == "rev-1")) {
                _logger.Info(String.Format("Incoming agent is older than {0}, retrieve identity from old data", GlobalManagerData.AgentIdentitySearchEngineBirthVersion));
                retrievedAgentIdentifier = RetrieveUsingOldEngine(wrapper, allowCreateEntry);
            }
            else if (extendedWrapper != null) {
                var agentIdentity = extendedWrapper.AgentIdentity;

                if (agentIdentity.Revision == "rev-2") {
                    // Copies the wrapper-level identifier into an identity that has none, so the
                    // direct lookup in RetrieveFromExistingAgentIdentifier can run before any
                    // candidate search.
                    if (agentIdentity.AgentIdentifier == Guid.Empty && extendedWrapper.AgentIdentifier != Guid.Empty) {
                        agentIdentity.AgentIdentifier = extendedWrapper.AgentIdentifier;
                    }

                    retrievedAgentIdentifier = RetrieveFrom(agentIdentity, allowCreateEntry);

                    // Legacy data is migrated only for an agent whose previous version is known,
                    // is older than the engine's birth version, and differs from its current
                    // version. UpdateOldAgent throws ArgumentNullException if the resolved
                    // identifier is Guid.Empty.
                    if (agentIdentity.PreviousAgentVersion != null && agentIdentity.PreviousAgentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion && agentIdentity.PreviousAgentVersion != agentIdentity.AgentVersion) {
                        UpdateOldAgent(retrievedAgentIdentifier, agentIdentity);
                    }
                }
                else {
                    _logger.Error("Unable to dispatch wrapper, revision was not supported !");
                }
            }
            else if (wrapper.AgentIdentifier != Guid.Empty) {
                // A plain wrapper is resolved only by exact lookup of its identifier. When no
                // record exists, the result stays Guid.Empty.
                var agentIdentityPoco = _daoAgentIdentity.Get(wrapper.AgentIdentifier);

                if (agentIdentityPoco != null) {
                    retrievedAgentIdentifier = agentIdentityPoco.AgentIdentifier;
                }
            }

            // The non-short-circuit & means Exists is queried even when allowCreateEntry is false.
            // The Unenrolled flag is cleared and written back only when creation is allowed and
            // the stored identity is neither in failure nor removed.
            if (_daoAgentIdentity.Exists(retrievedAgentIdentifier) & allowCreateEntry) {
                var identityPoco = _daoAgentIdentity.Get(retrievedAgentIdentifier);

                if (!identityPoco.Failure && !identityPoco.Removed) {
                    _logger.Info("Reset unenrolled -> pulsing means server address is set");
                    identityPoco.Unenrolled = false;
                    _daoAgentIdentity.Update(identityPoco);
                }
            }

            return retrievedAgentIdentifier;
        }

        /// <summary>
        /// Looks up legacy agent identifiers in two tiers. The newer old-data query runs first, and
        /// the very-old query runs only when the first returns nothing. The results of the two
        /// queries are never combined. macAddresses may be null and is passed on as it is.
        /// </summary>
        private Guid[] GetAgentIdentifiersFromVeryOldAgentData(Guid securityIdentifier, String[] macAddresses)
        {
            _logger.Info(String.Format("Try to find agents with SID [ {0} ] and MAC addresses [ {1} ]", securityIdentifier, macAddresses != null ? String.Join(" | ", macAddresses) : "-"));

            // The SID is formatted with Guid's default hyphenated string form before it is passed
            // to the queries.
            var result = _daoAgent.FindAgentIdentifiersFromOldData(String.Format("{0}", securityIdentifier), macAddresses);

            if (result.Length == 0) {
                result = _daoAgent.FindAgentIdentifiersFromVeryOldData(String.Format("{0}", securityIdentifier), macAddresses);

                _logger.Info(String.Format("{0} agents found from very old agentidentifier for the incoming agent", result.Length));
            }
            else {
                _logger.Info(String.Format("{0} agents found from Generated hash for the incoming agent", result.Length));
            }

            if (result.Any()) {
                // Logs the identifiers as bracketed items joined by " - ", for example "[id1] -
                // [id2]".
                _logger.Debug(String.Join(" - ", result.Select(x => String.Format("[{0}]", x))) ?? "");
            }

            return result;
        }

        /// <summary>
        /// Ties a legacy AgentPoco to the resolved identity. It first looks for a single similar
        /// agent by generated hash, then by SID. It re-keys that agent when doing so cannot collide
        /// with an existing agent. Otherwise it records every legacy candidate as a match of this
        /// identity. Finally it refreshes the agent's hash or hardware data according to the stored
        /// version, and then saves the agent and the identity.
        /// </summary>
        private void UpdateOldAgent(Guid agentIdentifier, AgentIdentity agentIdentity)
        {
            if (agentIdentifier == Guid.Empty) {
                throw new ArgumentNullException("agentIdentifier");
            }

            if (agentIdentity == null) {
                throw new ArgumentNullException("agentIdentity");
            }

            // The identity must already exist: RetrieveFrom has either saved it or found it. A
            // missing record raises ObjectNotFoundException.
            var agentIdentityPoco = _daoAgentIdentity.Get(agentIdentifier);

            if (agentIdentityPoco == null) {
                throw new ObjectNotFoundException(agentIdentifier, typeof(AgentIdentityPoco));
            }

            // A new DaoAgent from the same context handles the lookups and the final Update, while
            // the branch that reloads by resolved identifier reads through _daoAgent.
            var daoAgent = _daoContext.Create<DaoAgent>();
            AgentPoco agentSimilar = null;

            // Null when the identity has no network cards. In that case the hash lookup is skipped
            // and null reaches GetAgentIdentifiersFromVeryOldAgentData.
            var macAddresses = agentIdentity.NetworkCards?.Select(x => x.MacAddress).ToArray();

            if (macAddresses != null) {
                // The hash is the SID followed by each MAC address, all joined by '&'. For
                // example, SID S with cards A and B gives "S&A&B".
                var generatedHash = String.Format("{0}&{1}", agentIdentity.SecurityIdentifier, String.Join("&", macAddresses));
                var agents = daoAgent.FindAllByHash(generatedHash);
                // The hash result is accepted only when exactly one agent carries it. Zero or
                // several agents fall back to the SID lookup below.
                agentSimilar = agents != null && agents.Count == 1 ? agents[0] : null;
            }

            if (agentSimilar == null) {
                agentSimilar = daoAgent.Get(agentIdentity.SecurityIdentifier);
            }

            // Re-keys the similar agent only when it is stored under another identifier and no
            // agent yet exists under the resolved one. This keeps two agent records from sharing
            // an identifier.
            if (agentSimilar != null && agentSimilar.AgentIdentifier != agentIdentifier && !daoAgent.Exists(agentIdentifier)) {
                agentSimilar.AgentIdentifier = agentIdentifier;
            }
            else {
                // Otherwise every legacy identifier tied to this SID and these MAC addresses is
                // gathered, together with the similar agent's own identifier if it is missing, and
                // their identity records are loaded.
                var agentIdentifiers = GetAgentIdentifiersFromVeryOldAgentData(agentIdentity.SecurityIdentifier, macAddresses);

                if (agentSimilar != null && !agentIdentifiers.Contains(agentSimilar.AgentIdentifier)) {
                    agentIdentifiers = agentIdentifiers.Concat(new[] { agentSimilar.AgentIdentifier }).Distinct().ToArray();
                }

                var agentIdentityPocos = _daoAgentIdentity.Get(agentIdentifiers.ToArray());

                // When the first loaded record is not this identity, the identity is marked failed
                // only if any records were found, and it receives them as Matches. For example, no
                // candidates gives Failure false and an empty Matches list. The list can contain
                // this identity itself, which is removed at the end.
                if (agentIdentityPocos.FirstOrDefault() != agentIdentityPoco) {
                    agentIdentityPoco.Failure = agentIdentityPocos.Count > 0;
                    agentIdentityPoco.Matches = agentIdentityPocos;
                }
                else {
                    // The legacy data points back at this same identity, so the agent stored under
                    // the resolved identifier becomes the one to update. If no agent is stored
                    // there, the value is null and the agent update is skipped.
                    agentSimilar = _daoAgent.Get(agentIdentifier);
                }
            }

            if (agentSimilar != null) {
                Version version;
                // The stored identity's version string decides the refresh. At or after the birth
                // version, the legacy hash fields are cleared. For an older version, the hash is
                // rebuilt and hardware details are copied from the inventory. An unparsable
                // version does neither, so only the enrollment state is adjusted.
                var hasCorrectVersion = Version.TryParse(agentIdentityPoco.AgentVersion, out version);

                if (hasCorrectVersion && version >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion) {
                    if (!String.IsNullOrWhiteSpace(agentSimilar.GeneratedHash)) {
                        agentSimilar.GeneratedHash = null;
                        agentSimilar.SavedHash = null;
                        agentSimilar.NetworkCards = null;
                    }
                }
                else if (hasCorrectVersion) {
                    if (!String.IsNullOrWhiteSpace(agentSimilar.GeneratedHash) && macAddresses != null) {
                        // The hash is rebuilt only when the agent already had one and MAC
                        // addresses are known.
                        agentSimilar.GeneratedHash = String.Format("{0}&{1}", agentIdentity.SecurityIdentifier, String.Join("&", macAddresses));
                    }

                    // Copies the serials, manufacturer, model and OS name from the legacy
                    // inventory. Any missing inventory part writes null into the identity.
                    if (agentSimilar.Inventory != null) {
                        agentIdentityPoco.Motherboard = agentSimilar.Inventory.MotherBoard?.Serial;
                        agentIdentityPoco.Bios = agentSimilar.Inventory.Bios?.Serial;
                        agentIdentityPoco.Computer.Manufacturer = agentSimilar.Inventory.Computer?.Manufacturer;
                        agentIdentityPoco.Computer.Model = agentSimilar.Inventory.Computer?.Model;
                        agentIdentityPoco.Computer.OperatingSystem = agentSimilar.Inventory.OperatingSystem?.OsName;

                        // The disk list is replaced as a whole: existing drives are cleared, or a
                        // list is created, and then each inventory disk becomes one DiskDrivePoco.
                        // When the inventory has no disk list, the stored drives are kept.
                        if (agentSimilar.Inventory.Disks != null) {
                            if (agentIdentityPoco.DiskDrives != null) {
                                agentIdentityPoco.DiskDrives.Clear();
                            }
                            else {
                                agentIdentityPoco.DiskDrives = new List<DiskDrivePoco>();
                            }

                            foreach (var disk in agentSimilar.Inventory.Disks) {
                                var diskDrivePoco = new DiskDrivePoco {
                                    Model = disk.Model,
                                    SerialNumber = disk.Serial
                                };

                                agentIdentityPoco.DiskDrives.Add(diskDrivePoco);
                            }
                        }
                    }
                }

                // Every agent that reaches this update moves from NotEnrolled to NotConfigured.
                // The other states are left as they are.
                if (agentSimilar.EnrollementState == EnrollementState.NotEnrolled) {
                    agentSimilar.EnrollementState = EnrollementState.NotConfigured;
                }

                daoAgent.Update(agentSimilar);
            }

            // The candidate list built from legacy data can include this identity itself, and an
            // identity must not list itself as a match.
            if (agentIdentityPoco.Matches.Contains(agentIdentityPoco)) {
                agentIdentityPoco.Matches.Remove(agentIdentityPoco);
            }

            _daoAgentIdentity.Update(agentIdentityPoco);
        }

        /// <summary>
        /// Returns true and sets macAddress to six uppercase pairs separated by colons when the
        /// GUID fits either encoding. Otherwise it returns false and macAddress stays null.
        /// </summary>
        private bool IsMacAddressAsGuid(Guid guid, out String macAddress)
        {
            macAddress = null;

            var m = Regex_MacAddressAsGuid_New.Match(guid.ToString());

            if (m.Success) {
                // Removing index 8 drops the dash between the two captured groups, leaving 12 hex
                // digits, which are grouped into six pairs in their original order.
                var newMacAddress = m.Groups["MacAddress"].Value.Remove(8, 1).ToUpper();
                macAddress = Regex.Replace(newMacAddress, "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})", "$1:$2:$3:$4:$5:$6");
            }
            else {
                m = Regex_MacAddressAsGuid_Old.Match(guid.ToString());

                if (m.Success) {
                    // Removing index 4 drops the dash. The pairs are then reversed. For example,
                    // captured 5e4d-3c2b1a00 becomes 5E4D3C2B1A00, which is written as
                    // 00:1A:2B:3C:4D:5E.
                    var oldMacAddress = m.Groups["RevertedMacAddress"].Value.Remove(4, 1).ToUpper();
                    macAddress = Regex.Replace(oldMacAddress, "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})", "$6:$5:$4:$3:$2:$1");
                }
            }

            // m holds the last attempted match, so the method reports success when either pattern
            // matched.
            return m.Success;
        }

        /// <summary>
        /// Builds a search identity from legacy data in one of three ways: from a generated hash,
        /// from a GUID that encodes a MAC address, or from a GUID taken as the SID. An empty
        /// identifier without a hash throws ArgumentException. The identity is then filled from the
        /// attached agent info and resolved. Unlike the second-revision path, UpdateOldAgent always
        /// runs afterwards.
        /// </summary>
        private Guid RetrieveUsingOldEngine(Wrapper wrapper, Boolean allowCreateEntry)
        {
            if (wrapper == null) {
                throw new ArgumentNullException("wrapper");
            }

            var identity = new AgentIdentity();
            var extendedWrapper = wrapper as ExtendedWrapper;

            if (extendedWrapper != null && !String.IsNullOrWhiteSpace(extendedWrapper.AgentIdentity?.GeneratedHash)) {
                _logger.Info("Incoming agent is using Generated hash, parse it for search by SID and MAC addresses");

                // The SID is everything before the first '&' and the MAC addresses are everything
                // after it. For example, "S&A&B" gives SID S and MAC addresses A and B. A hash
                // with no '&' fails to match, so only agent info can fill the identity.
                var match = Regex.Match(extendedWrapper.AgentIdentity.GeneratedHash, @"^(?<SID>[^&]*)&(?<MacAddresses>.*)$");

                if (match.Success) {
                    Guid sid;
                    // A SID that fails to parse leaves Guid.Empty, which
                    // FindBestAgentIdentifierFromSID treats as no SID. In this branch the
                    // identity's AgentIdentifier also stays empty, so the direct lookup is
                    // skipped.
                    Guid.TryParse(match.Groups["SID"].Value, out sid);

                    identity.SecurityIdentifier = sid;
                    // Split keeps empty entries, so a hash such as "S&" yields one network card
                    // with an empty MAC address.
                    identity.NetworkCards = match.Groups["MacAddresses"].Value.Split('&')
                                                .Select(x => new NetworkCard { MacAddress = x })
                                                .ToArray();
                }
            }
            else if (wrapper.AgentIdentifier == Guid.Empty) {
                _logger.Error("Incoming agent doesn't have a valid agent identifier, abort search");
                throw new ArgumentException("The agent identifier cannot be empty !");
            }
            else {
                // The identifier is kept as the claimed AgentIdentifier, so RetrieveFrom can first
                // try it as a direct lookup.
                identity.AgentIdentifier = wrapper.AgentIdentifier;

                String macAddress;

                // A GUID that fits neither MAC encoding is taken to be the SID itself.
                if (!IsMacAddressAsGuid(wrapper.AgentIdentifier, out macAddress)) {
                    _logger.Info(String.Format("Incoming agent identifier is an SID : {0}", wrapper.AgentIdentifier));
                    identity.SecurityIdentifier = wrapper.AgentIdentifier;
                }
                else {
                    _logger.Info(String.Format("Incoming agent identifier is a guidified MAC address : {0} -> {1}", wrapper.AgentIdentifier, macAddress));
                    identity.NetworkCards = new[] { new NetworkCard { MacAddress = macAddress } };
                }
            }

            // The agent info is taken from the wrapper's object directly, or from the first
            // element when the object is a WrapperMulti.
            var agentInfo = (wrapper.Object as AgentInfo) ?? (wrapper.Object as Wrapper.WrapperMulti)?[0] as AgentInfo;
            _logger.Info(String.Format("Load data from incoming agent info ? {0}", agentInfo != null));

            if (agentInfo != null) {
                identity.Hostname = agentInfo.MachineName;
                identity.IpAddress = agentInfo.IpAddress;
                identity.MacAddress = agentInfo.MacAddress;

                Version agentVersion;

                // The version is assigned only when it is present and parses. Otherwise this code
                // does not set it.
                if (!String.IsNullOrWhiteSpace(agentInfo.DeviceAgentVersion) && Version.TryParse(agentInfo.DeviceAgentVersion, out agentVersion)) {
                    identity.AgentVersion = agentVersion;
                }

                // The reported MAC address becomes the only card when no cards exist yet, or is
                // appended when it is not already listed. The comparison is an exact,
                // case-sensitive string match, so the same address written in another case is
                // added again.
                if (!String.IsNullOrWhiteSpace(agentInfo.MacAddress)) {
                    if (identity.NetworkCards == null) {
                        var incomingMacAddress = new NetworkCard { MacAddress = agentInfo.MacAddress };

                        identity.NetworkCards = new[] { incomingMacAddress };
                    }
                    else if (identity.NetworkCards.All(x => x.MacAddress != agentInfo.MacAddress)) {
                        var incomingMacAddress = new NetworkCard { MacAddress = agentInfo.MacAddress };

                        identity.NetworkCards = identity.NetworkCards.Concat(new[] { incomingMacAddress }).ToArray();
                    }
                }
            }

            // If resolution returns Guid.Empty, the following UpdateOldAgent call throws
            // ArgumentNullException.
            var retrievedAgentIdentifier = RetrieveFrom(identity, allowCreateEntry);

            UpdateOldAgent(retrievedAgentIdentifier, identity);

            _logger.Info(String.Format("Retrieved AgentIdentifier : {0}", retrievedAgentIdentifier));

            return retrievedAgentIdentifier;
        }

        /// <summary>
        /// Resolves an identity in stages. The claimed identifier is tried first. Then stored
        /// candidates are fetched; with none, a new record is built. Then a corresponding candidate
        /// is sought, and failing that the parallel SID and network-card searches run. A new
        /// identifier is generated even when allowCreateEntry is false, but it is saved only when
        /// creation is allowed. It can return Guid.Empty when several candidates match, no very old
        /// agent is found, and creation is not allowed.
        /// </summary>
        private Guid RetrieveFrom(AgentIdentity agentIdentity, Boolean allowCreateEntry)
        {
            if (agentIdentity == null) {
                throw new ArgumentNullException("agentIdentity");
            }

            var result = RetrieveFromExistingAgentIdentifier(agentIdentity);
            AgentIdentityPoco identityPocoToSave = null;
            var dataHaveBeenUpdated = false;

            if (result == Guid.Empty) {
                _logger.Info("Find all matchable agent identities");

                var agentIdentityPocos = _daoAgentIdentity.GetAllMatchingTo(agentIdentity);
                // Stored records are converted to AgentIdentity instances so that
                // CheckConflictsWith can compare them with the incoming identity.
                var matchableAgentIdentities = agentIdentityPocos != null ? agentIdentityPocos.Select(x => x.ExtractAgentIdentity()).ToArray() : null;

                if (matchableAgentIdentities == null || !matchableAgentIdentities.Any()) {
                    _logger.Info("No match found, create a new one !");
                    result = Guid.NewGuid();
                    // The new record has no matches and no failure. The write check below treats
                    // an Id of 0 as a record not yet stored.
                    identityPocoToSave = new AgentIdentityPoco(agentIdentity) { AgentIdentifier = result };
                }
                else {
                    _logger.Info("Some match found, try to retrieve the corresponding identity");

                    result = GetCorrespondingAgentIdentifier(agentIdentity, matchableAgentIdentities);

                    if (result == Guid.Empty) {
                        _logger.Info("No corresponding identity found, try to retrieve the best matching from SID or MAC addresses");

                        // Each search returns either one AgentIdentity, meaning a unique best
                        // match, or an AgentIdentity array of candidates. Both run as tasks over
                        // the same inputs. Reading Result on the continuation blocks this thread
                        // until both have finished.
                        var taskSID = Task.Factory.StartNew(() => FindBestAgentIdentifierFromSID(agentIdentity, matchableAgentIdentities));
                        var taskMacAddress = Task.Factory.StartNew(() => FindBestAgentIdentifierFromNetworkCards(agentIdentity, matchableAgentIdentities, _resolveConflictsWithHostname));
                        var taskList = new List<Task<Object>> { taskSID, taskMacAddress };
                        var identifier = Task.Factory.ContinueWhenAll<Object, Object>(taskList.ToArray(), (tasks) => {
                            // Merging rule: the distinct identifiers of the single best results
                            // are collected. With none, the identifiers of both candidate arrays
                            // are joined into a Guid array, which may be empty. With one, that
                            // Guid is returned. With two different ones, both are returned as an
                            // array. For example, SID best X and MAC best X gives X, while X and Y
                            // gives [X, Y].
                            var idList = tasks.Select(x => x.Result).Where(x => x is AgentIdentity).Cast<AgentIdentity>().Select(x => x.AgentIdentifier).Distinct().ToArray();

                            if (idList.Length == 0)
                            {
                                // This cast holds because this branch runs only when neither
                                // result is a single AgentIdentity.
                                return tasks.Select(x => x.Result).Cast<AgentIdentity[]>().SelectMany(x => x).Select(x => x.AgentIdentifier).Distinct().ToArray();
                            }
                            else if (idList.Length == 1)
                            {
                                return idList[0];
                            }

                            return idList;
                        }).Result;

                        if (identifier is Guid)
                        {
                            var identityId = (Guid)identifier;
                            _logger.Info("One unique result found, use it !");
                            result = identityId;
                            identityPocoToSave = _daoAgentIdentity.Get(identityId);
                            // The matched record takes the incoming data. Whether anything changed
                            // decides the write below.
                            dataHaveBeenUpdated = identityPocoToSave.UpdateWith(agentIdentity);

                            // Fix duplicate in Matches list (we need to use a clone because we can't remove item from a list during enumeration...)
                            if (identityPocoToSave.Failure && identityPocoToSave.Matches != null) {
                                _logger.Info("Check matches for remove removed or orphans");

                                foreach (var match in identityPocoToSave.Matches.ToArray()) {
                                    if (match.Removed || match.Orphan) {
                                        identityPocoToSave.Matches.Remove(match);
                                    }
                                }

                                // Failure is cleared only when pruning empties the list. Otherwise
                                // the record stays failed with its remaining live matches.
                                if (identityPocoToSave.Matches.Count == 0) {
                                    _logger.Info("No more matches, remove failure state");
                                    identityPocoToSave.Failure = false;
                                    dataHaveBeenUpdated = true;
                                }
                            }
                        }
                        else
                        {
                            // A Guid array means no single winner. An empty array creates a new
                            // identity, and a non-empty one tries to reuse a very old agent or
                            // else records the conflict.
                            var ids = identifier as Guid[];

                            if (ids == null || ids.Length == 0) {
                                result = Guid.NewGuid();
                                identityPocoToSave = new AgentIdentityPoco(agentIdentity) { AgentIdentifier = result };

                                // These are candidates with no version or a version before the
                                // engine's birth version.
                                var unknownVersions = matchableAgentIdentities.Where(x => x.AgentVersion == null || x.AgentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion);
                                var unknownVersionsIds = unknownVersions.Select(x => x.AgentIdentifier).ToArray();

                                // The condition reads as (previous version known and different
                                // from the current one) OR any older-version candidates. For
                                // example, two unversioned candidates give Failure true with those
                                // two records as Matches. A version change with no old candidates
                                // gives Failure true with empty Matches.
                                if (agentIdentity.PreviousAgentVersion != null && agentIdentity.PreviousAgentVersion != agentIdentity.AgentVersion || unknownVersionsIds.Length > 0) {
                                    identityPocoToSave.Failure = true;
                                    identityPocoToSave.Matches = _daoAgentIdentity.Get(unknownVersionsIds);
                                }

                                _logger.Info(String.Format("No identity found, create a new entry and set it with failure because of previous version : {0} [{1} match found]", identityPocoToSave.Failure, identityPocoToSave.Matches?.Count ?? 0));
                            }
                            else if (ids.Length != 0) {
                                var identities = _daoAgentIdentity.Get(ids);

                                _logger.Info("Some identities found, too much identities are matching but it is a request not allowing to create an entry");

                                var agents = _daoAgent.GetAll(ids.ToList());

                                foreach (var agent in agents) {
                                    _logger.Debug(String.Format("Check the agent {0} with version {1} and hash {2}", agent.AgentIdentifier, agent.DeviceAgentVersion, agent.GeneratedHash));

                                    Version version;

                                    // A very old agent is one with no generated hash and a
                                    // parsable device version below the birth version. The first
                                    // such agent's identifier is returned. No record is prepared
                                    // for it, so nothing is written for it below.
                                    if (String.IsNullOrWhiteSpace(agent.GeneratedHash) && !String.IsNullOrWhiteSpace(agent.DeviceAgentVersion) && Version.TryParse(agent.DeviceAgentVersion, out version) && version < GlobalManagerData.AgentIdentitySearchEngineBirthVersion) {
                                        result = agent.AgentIdentifier;
                                        break;
                                    }
                                }

                                if (result != Guid.Empty) {
                                    _logger.Info("A very old agent was found, return it's agent identifier for allowing update it !");
                                }
                                else if (allowCreateEntry) {
                                    // The new identity starts in failure, and every candidate is
                                    // listed as a match so the conflict can be resolved later.
                                    // Without allowCreateEntry, the result stays Guid.Empty and
                                    // nothing is written.
                                    result = Guid.NewGuid();
                                    _logger.Info(String.Format("Some identity found, create a new entry and set it with failure with {0} matches", identities.Count));
                                    identityPocoToSave = new AgentIdentityPoco(agentIdentity) { AgentIdentifier = result, Matches = identities, Failure = true };
                                }
                            }
                        }
                    }
                    else {
                        identityPocoToSave = _daoAgentIdentity.Get(result);
                        // The failure state is derived from whether Matches is non-empty. The
                        // stored flag is compared after UpdateWith, and a mismatch alone forces a
                        // write. For example, Failure true with empty Matches sets Failure false
                        // and marks the record for update.
                        var originallyInFailure = identityPocoToSave.Matches != null && identityPocoToSave.Matches.Count > 0;
                        dataHaveBeenUpdated = identityPocoToSave.UpdateWith(agentIdentity) || identityPocoToSave.Failure != originallyInFailure;

                        if (dataHaveBeenUpdated) {
                            identityPocoToSave.Failure = originallyInFailure;
                        }
                    }
                }
            }
            else {
                identityPocoToSave = _daoAgentIdentity.Get(result);
                // The same reconciliation as for a corresponding match, applied to the record
                // found by the direct lookup.
                var originallyInFailure = identityPocoToSave.Matches != null && identityPocoToSave.Matches.Count > 0;
                dataHaveBeenUpdated = identityPocoToSave.UpdateWith(agentIdentity) || identityPocoToSave.Failure != originallyInFailure;

                if (dataHaveBeenUpdated) {
                    identityPocoToSave.Failure = originallyInFailure;
                }
            }

            // Only records with Id 0 count as new. A write happens only when there is a result and
            // the record is new or changed.
            var save = identityPocoToSave != null && identityPocoToSave.Id == 0;

            _logger.Info(String.Format("The identity [{0}] need save [{1}] or need update [{2}]", result, save, dataHaveBeenUpdated));

            if (result != Guid.Empty && (save || dataHaveBeenUpdated)) {
                // The context is switched to writable and is not switched back here, so it stays
                // writable after this call.
                if (_daoContext.ReadOnly) {
                    _logger.Debug("Context in read mode, set as writable");
                    _daoContext.ReadOnly = false;
                }

                // Fix duplicate entry in Matches list just for sure (make an null exception with NHibernate_CollectionRecreateQueueProcessor...)
                if (identityPocoToSave.Matches != null && identityPocoToSave.Matches.Contains(identityPocoToSave)) {
                    identityPocoToSave.Matches.Remove(identityPocoToSave);
                }

                // A new record is saved only when allowCreateEntry is true. Otherwise it is not
                // stored, but its generated identifier is still returned.
                if (identityPocoToSave.Id > 0) {
                    _daoAgentIdentity.Update(identityPocoToSave);
                }
                else if (identityPocoToSave.Id == 0 && allowCreateEntry) {
                    _daoAgentIdentity.Save(identityPocoToSave);
                }
                else {
                    _logger.Debug("No action to do in DB...");
                }

                // Send a landing page notification if identification fail
                if (identityPocoToSave.Failure) {
                    // This runs for any record in failure that reached this block, whether or not
                    // it was written to the database just above.
                    _asyncEngine.NotifyLandingPage(identityPocoToSave.Hostname, identityPocoToSave.IpAddress);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the candidates that share a MAC address with the incoming identity, counting only
        /// non-removable cards for candidates at or after the birth version. It then runs tiered
        /// passes, and each pass accepts a result only when exactly one candidate qualifies. It
        /// returns that AgentIdentity, or else the filtered array, which is empty when the incoming
        /// identity has no cards.
        /// </summary>
        private Object FindBestAgentIdentifierFromNetworkCards(AgentIdentity agentIdentity, AgentIdentity[] potentialMatches, bool resolveWithHostname)
        {
            AgentIdentity bestAgentIdentityFromMacAddresses = null;
            var uniqueBestAgentIdentityFromMacAddresses = new AgentIdentity[] { };

            if (agentIdentity.NetworkCards != null) {
                var macAddresses = agentIdentity.NetworkCards.Select(x => x.MacAddress).ToArray();

                uniqueBestAgentIdentityFromMacAddresses = potentialMatches
                    .Where(identity => {
                        if (identity.AgentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion) {
                            return identity.NetworkCards.Any(networkCard => macAddresses.Contains(networkCard.MacAddress));
                        }
                        return identity.NetworkCards.Any(networkCard => !networkCard.Removable && macAddresses.Contains(networkCard.MacAddress));
                    })
                    .ToArray();

                if (uniqueBestAgentIdentityFromMacAddresses.Length > 0) {
                    // Search for one match with only one conflict corresponding to SID
                    var results = uniqueBestAgentIdentityFromMacAddresses.Where(x => x.CheckConflictsWith(agentIdentity).Type == IdentityConflictType.SecurityIdentifier).ToArray();
                    _logger.Info(String.Format("{0} match found has conflicts only on SID", results.Length));

                    if (results.Length == 1) {
                        bestAgentIdentityFromMacAddresses = results[0];
                    }

                    // Search for one match with only two conflicts corresponding to SID and Hostname
                    if (bestAgentIdentityFromMacAddresses == null) {
                        // When hostname resolution is on, this pass applies the same exactly-SID
                        // test as the first pass, so it can only pick a candidate when the setting
                        // is off and the conflicts are exactly SID plus hostname.
                        results = uniqueBestAgentIdentityFromMacAddresses.Where(x => {
                            var type = x.CheckConflictsWith(agentIdentity).Type;
                            return !resolveWithHostname && type == IdentityConflictType.SecurityIdentifierHostname || resolveWithHostname && type == IdentityConflictType.SecurityIdentifier;
                        }).ToArray();
                        _logger.Info(String.Format("{0} match found has conflicts only on SID and Hostname", results.Length));

                        if (results.Length == 1) {
                            bestAgentIdentityFromMacAddresses = results[0];
                        }

                        // Search for one match with conflicts on SID and disks
                        if (bestAgentIdentityFromMacAddresses == null) {
                            results = uniqueBestAgentIdentityFromMacAddresses.Where(x => {
                                var type = x.CheckConflictsWith(agentIdentity).Type;
                                // Third pass: the conflicts include both SID and drives, and
                                // Machine is excluded when hostname resolution is on.
                                return type.HasFlag(IdentityConflictType.SecurityIdentifier) 
                                && type.HasFlag(IdentityConflictType.Drives)
                                && (!resolveWithHostname || !type.HasFlag(IdentityConflictType.Machine));
                            }).ToArray();
                            _logger.Info(String.Format("{0} match found has conflicts on SID and disks", results.Length));

                            if (results.Length == 1) {
                                bestAgentIdentityFromMacAddresses = results[0];
                            }

                            if (bestAgentIdentityFromMacAddresses == null) {
                                // Next, the conflict set must be exactly drives.
                                results = uniqueBestAgentIdentityFromMacAddresses.Where(x => x.CheckConflictsWith(agentIdentity).Type == IdentityConflictType.Drives).ToArray();
                                _logger.Info(String.Format("{0} match found has conflicts only on disks", results.Length));

                                if (results.Length == 1) {
                                    bestAgentIdentityFromMacAddresses = results[0];
                                }
                            }

                            // Search for one match with conflicts only on Motherboard and/or Bios
                            if (bestAgentIdentityFromMacAddresses == null) {
                                results = uniqueBestAgentIdentityFromMacAddresses.Where(x => {
                                    var type = x.CheckConflictsWith(agentIdentity).Type;
                                    // The switch compares whole values, so any additional conflict
                                    // flag rules a candidate out.
                                    switch (type) {
                                        case IdentityConflictType.Motherboard:
                                        case IdentityConflictType.Bios:
                                        case IdentityConflictType.Motherboard | IdentityConflictType.Bios:
                                            return true;
                                    }
                                    return false;
                                }).ToArray();
                                _logger.Info(String.Format("{0} match found has conflicts only on motherboard & bios", results.Length));

                                if (results.Length == 1) {
                                    bestAgentIdentityFromMacAddresses = results[0];
                                }
                            }
                        }
                    }
                }

                _logger.Info(String.Format("The best match found is defined : {0}", bestAgentIdentityFromMacAddresses != null));
            }
            else {
                _logger.Warn("No network card for finding a best match");
            }

            // Callers tell the two outcomes apart by runtime type: a single AgentIdentity or an
            // AgentIdentity array.
            if (bestAgentIdentityFromMacAddresses == null) {
                return uniqueBestAgentIdentityFromMacAddresses;
            }

            return bestAgentIdentityFromMacAddresses;
        }

        /// <summary>
        /// Keeps only candidates with the same SID and no conflicts at all. It returns the single
        /// one when there is exactly one, and the array otherwise. An empty SID gives an empty
        /// array.
        /// </summary>
        private Object FindBestAgentIdentifierFromSID(AgentIdentity agentIdentity, AgentIdentity[] potentialMatches)
        {
            AgentIdentity bestAgentIdentityFromSID = null;
            var uniqueBestAgentIdentityFromSID = new AgentIdentity[] { };

            if (agentIdentity.SecurityIdentifier != Guid.Empty) {
                uniqueBestAgentIdentityFromSID = potentialMatches.Where(x => x.SecurityIdentifier == agentIdentity.SecurityIdentifier && x.CheckConflictsWith(agentIdentity).Type == IdentityConflictType.None).ToArray();
                _logger.Info(String.Format("{0} match found has same SID and no conflicts", uniqueBestAgentIdentityFromSID.Length));

                if (uniqueBestAgentIdentityFromSID.Length == 1) {
                    bestAgentIdentityFromSID = uniqueBestAgentIdentityFromSID[0];
                }
            }
            else {
                _logger.Warn("No valid SID for finding a best match");
            }

            if (bestAgentIdentityFromSID == null) {
                return uniqueBestAgentIdentityFromSID;
            }

            return bestAgentIdentityFromSID;
        }

        /// <summary>
        /// Rechecks every identity currently in failure using the same candidate matching as
        /// RetrieveFrom, but it never creates or saves new records. A corresponding or unique best
        /// match is updated and written. The other outcomes change the failed record only in
        /// memory.
        /// </summary>
        public void RunAutoDiagnostic()
        {
            var failedIdentities = _daoAgentIdentity.GetFailures();

            foreach (var failedIdentity in failedIdentities) {
                // The failed record's own stored data serves as the incoming identity for the
                // search.
                var agentIdentity = failedIdentity.ExtractAgentIdentity();
                var matchingIdentities = _daoAgentIdentity.GetAllMatchingTo(agentIdentity);
                var matchableAgentIdentities = matchingIdentities != null ? matchingIdentities.Select(x => x.ExtractAgentIdentity()).ToArray() : null;

                AgentIdentityPoco identityPocoToSave = null;
                var recalculate = false;

                Guid result = Guid.Empty;

                if (matchableAgentIdentities != null && matchableAgentIdentities.Any()) {
                    result = GetCorrespondingAgentIdentifier(agentIdentity, matchableAgentIdentities);

                    if (result != Guid.Empty) {
                        identityPocoToSave = _daoAgentIdentity.Get(result);
                        var originallyInFailure = identityPocoToSave.Matches != null && identityPocoToSave.Matches.Count > 0;
                        // This is the same reconciliation of the failure flag against non-empty
                        // Matches that RetrieveFrom uses.
                        recalculate = identityPocoToSave.UpdateWith(agentIdentity) || identityPocoToSave.Failure != originallyInFailure;

                        if (recalculate) {
                            identityPocoToSave.Failure = originallyInFailure;
                        }
                    }
                    else {
                        _logger.Info("No corresponding identity found, try to retrieve the best matching from SID or MAC addresses");

                        var taskSID = Task.Factory.StartNew(() => FindBestAgentIdentifierFromSID(agentIdentity, matchableAgentIdentities));
                        var taskMacAddress = Task.Factory.StartNew(() => FindBestAgentIdentifierFromNetworkCards(agentIdentity, matchableAgentIdentities, _resolveConflictsWithHostname));
                        var taskList = new List<Task<Object>> { taskSID, taskMacAddress };
                        var identifier = Task.Factory.ContinueWhenAll<Object, Object>(taskList.ToArray(), (tasks) => {
                            var idList = tasks.Select(x => x.Result).Where(x => x is AgentIdentity).Cast<AgentIdentity>().Select(x => x.AgentIdentifier).Distinct().ToArray();

                            if (idList.Length == 0)
                            {
                                return tasks.Select(x => x.Result).Cast<AgentIdentity[]>().SelectMany(x => x).Select(x => x.AgentIdentifier).Distinct().ToArray();
                            }
                            else if (idList.Length == 1)
                            {
                                return idList[0];
                            }

                            return idList;
                        }).Result;

                        if (identifier is Guid)
                        {
                            var identityId = (Guid)identifier;
                            _logger.Info("One unique result found, use it !");
                            result = identityId;
                            identityPocoToSave = _daoAgentIdentity.Get(identityId);
                            recalculate = identityPocoToSave.UpdateWith(agentIdentity);

                            // Fix duplicate in Matches list (we need to use a clone because we can't remove item from a list during enumeration...)
                            if (identityPocoToSave.Failure && identityPocoToSave.Matches != null) {
                                _logger.Info("Check matches for remove removed or orphans");

                                foreach (var match in identityPocoToSave.Matches.ToArray()) {
                                    if (match.Removed || match.Orphan) {
                                        identityPocoToSave.Matches.Remove(match);
                                    }
                                }

                                if (identityPocoToSave.Matches.Count == 0) {
                                    _logger.Info("No more matches, remove failure state");
                                    identityPocoToSave.Failure = false;
                                    recalculate = true;
                                }
                            }
                        }
                        else
                        {
                            var ids = identifier as Guid[];

                            // These two branches change failedIdentity directly but leave result empty, so the
                            // write block below skips them; the change reaches the database only
                            // through the session, if at all.
                            if (ids == null || ids.Length == 0) {
                                failedIdentity.Failure = false;
                                failedIdentity.Matches.Clear();
                            }
                            else if (ids.Length != 0) {
                                failedIdentity.Failure = true;
                                failedIdentity.Matches.Clear();

                                foreach (var matchedIdentity in _daoAgentIdentity.Get(ids)) {
                                    failedIdentity.Matches.Add(matchedIdentity);
                                }
                            }
                        }
                    }
                }
                else {
                    // With no candidates, the record's failure is cleared in memory. result stays
                    // Guid.Empty here as well, so the write block below skips this case too.
                    identityPocoToSave = failedIdentity;
                    identityPocoToSave.Failure = false;
                    identityPocoToSave.Matches.Clear();
                }

                var save = identityPocoToSave != null && identityPocoToSave.Id == 0;

                _logger.Info(String.Format("The identity [{0}] need save [{1}] or need update [{2}]", result, save, recalculate));

                // There is no save branch here. A record with Id 0 reaching this point only
                // produces the debug log.
                if (result != Guid.Empty && (save || recalculate)) {
                    if (_daoContext.ReadOnly) {
                        _logger.Debug("Context in read mode, set as writable");
                        _daoContext.ReadOnly = false;
                    }

                    // Fix duplicate entry in Matches list just for sure (make an null exception with NHibernate_CollectionRecreateQueueProcessor...)
                    if (identityPocoToSave.Matches != null && identityPocoToSave.Matches.Contains(identityPocoToSave)) {
                        identityPocoToSave.Matches.Remove(identityPocoToSave);
                    }

                    if (identityPocoToSave.Id > 0) {
                        _daoAgentIdentity.Update(identityPocoToSave);
                    }
                    else {
                        _logger.Debug("No action to do in DB...");
                    }

                    // Send a landing page notification if identification fail
                    if (identityPocoToSave.Failure) {
                        // Every record rewritten while still failed raises a landing page
                        // notification on each diagnostic run.
                        _asyncEngine.NotifyLandingPage(identityPocoToSave.Hostname, identityPocoToSave.IpAddress);
                    }
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Chooses the candidates whose conflicts are tolerable for the incoming version. It then
        /// returns the single acceptable one, or the single one not removed among several, or
        /// Guid.Empty.
        /// </summary>
        private Guid GetCorrespondingAgentIdentifier(AgentIdentity agentIdentity, AgentIdentity[] potentialMatches)
        {
            var result = Guid.Empty;
            // True when the incoming agent's version is unknown or predates the engine's birth
            // version.
            var matchUnknownVersions = agentIdentity.AgentVersion == null || agentIdentity.AgentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion;
            var identities = new List<Guid>();

            _logger.Info(String.Format("Find corresponding agent identifier for {0} in version {1}", agentIdentity.AgentIdentifier, agentIdentity.AgentVersion));

            foreach (var identity in potentialMatches) {
                var conflicts = identity.CheckConflictsWith(agentIdentity);

                _logger.Debug(String.Format("Check potential match {0} [{1}@{2}] in version {3} : {4}", identity.AgentIdentifier, identity.Hostname, identity.IpAddress, identity.AgentVersion, conflicts));

                var doIt = false;
                var doItNew = false;

                if (identity.AgentVersion == null || identity.AgentVersion < GlobalManagerData.AgentIdentitySearchEngineBirthVersion) {
                    // For an old incoming agent compared with an old candidate, when the
                    // configuration allows one MAC difference, only the MAC added and removed
                    // counts are checked; the other conflict flags are not. For example, 1 added
                    // and 1 removed is accepted, 0 and 1 is accepted, and 2 and 0 is rejected.
                    if (matchUnknownVersions && conflicts.Type.HasFlag(IdentityConflictType.NetworkCards) && ConfigurationManager.OneMacDiffIsAllowed()) {
                        // When the conflict entry is not an AddRemoveDiff of network cards, both
                        // counts stay 0 and the candidate is rejected.
                        var conflict = conflicts[IdentityConflictType.NetworkCards] as AddRemoveDiff<NetworkCard>;
                        var added = conflict?.Added != null ? conflict.Added.Length : 0;
                        var removed = conflict?.Removed != null ? conflict.Removed.Length : 0;

                        // on autorise une MAC d'ajout ET une MAC de suppression ou une seule MAC en diff.
                        if (added == 1 && removed == 1 || added + removed == 1) {
                            doIt = true;
                        }
                    }
                    else {
                        // For an old candidate in every other case, it is accepted when the
                        // conflicts contain neither SID nor network cards.
                        doIt = !conflicts.Type.HasFlag(IdentityConflictType.SecurityIdentifier) && !conflicts.Type.HasFlag(IdentityConflictType.NetworkCards);
                    }
                }
                else if (!matchUnknownVersions) {
                    // A new candidate is considered only when the incoming agent is new. It is
                    // accepted when the conflicts are none, or exactly one of network cards,
                    // machine, SID or drives. A new candidate is never accepted for an old
                    // incoming agent.
                    doItNew = conflicts.Type == IdentityConflictType.None
                        || conflicts.Type == IdentityConflictType.NetworkCards
                        || conflicts.Type == IdentityConflictType.Machine
                        || conflicts.Type == IdentityConflictType.SecurityIdentifier
                        || conflicts.Type == IdentityConflictType.Drives;
                }

                if (doIt || doItNew) {
                    _logger.Info("Agent identifier can match, add it to list !");
                    identities.Add(identity.AgentIdentifier);
                }
            }

            if (identities.Count == 1) {
                var identifierToMatch = identities[0];
                // A single candidate is used when its record is not in failure, or when the
                // incoming agent is old and claims no identifier, or when the incoming agent
                // already claims that exact identifier.
                var use = !_daoAgentIdentity.Get(identifierToMatch).Failure || (matchUnknownVersions && agentIdentity.AgentIdentifier == Guid.Empty) || agentIdentity.AgentIdentifier == identities[0];

                _logger.Info(String.Format("Only one agent identity is matching, use it : {0}", use));

                if (use) {
                    result = identities[0];
                }
            }
            else if (identities.Count > 1) {
                _logger.Info("Some agent identities are matching, try to retrieve only one not removed");

                // With several candidates, the ones not removed are kept, and an identifier is
                // chosen only when exactly one remains.
                var ids = _daoAgentIdentity.GetNotRemoved(identities);

                if (ids.Count == 1) {
                    _logger.Info("Only one agent identity not removed is matching, use it !");
                    result = ids[0];
                }
                else {
                    _logger.Warn("Too much agent identity can match, unable to select one automatically...");
                }
            }
            else {
                _logger.Warn("No matching agent identities...");
            }

            return result;
        }

        /// <summary>
        /// Accepts the claimed identifier without any candidate search when its record exists, is
        /// neither failed nor removed, and its conflicts with the incoming identity are none or
        /// exactly one of network cards, machine, SID or drives. Otherwise it returns Guid.Empty
        /// and the full search runs.
        /// </summary>
        private Guid RetrieveFromExistingAgentIdentifier(AgentIdentity agentIdentity)
        {
            var result = Guid.Empty;

            _logger.Info("Retrieve agent identity from existing agent identifier");

            // An empty claimed identifier skips the lookup.
            if (agentIdentity.AgentIdentifier != Guid.Empty && _daoAgentIdentity.Exists(agentIdentity.AgentIdentifier)) {
                var existingIdentity = _daoAgentIdentity.Get(agentIdentity.AgentIdentifier);

                if (!existingIdentity.Failure && !existingIdentity.Removed) {
                    var matchBetweenExistingAndIncomingIdentities = existingIdentity.ExtractAgentIdentity();
                    var conflicts = matchBetweenExistingAndIncomingIdentities.CheckConflictsWith(agentIdentity);

                    if (conflicts.Type == IdentityConflictType.None 
                        || conflicts.Type == IdentityConflictType.NetworkCards
                        || conflicts.Type == IdentityConflictType.Machine
                        || conflicts.Type == IdentityConflictType.SecurityIdentifier
                        || conflicts.Type == IdentityConflictType.Drives) {
                        result = matchBetweenExistingAndIncomingIdentities.AgentIdentifier;
                        _logger.Info("Agent identity found, use the agent identifier");
                    }
                }
                else {
                    _logger.Info("Agent identity found, but has failure... Process full check !");
                }
            }

            return result;
        }

        #endregion // Private methods

        /// <summary>
        /// Populate report with :
        /// - Identification failures
        /// - Identification orphan
        /// </summary>
        /// <param name="report"></param>
        /// <param name="logger"></param>
        public static void PopulateMetricsReport(DaoFactory daoFactory, DaoTransaction daoTransaction, MetricsReport report, ILogger logger)
        {
            // Errors from creating the DAO or from either count query are logged and not rethrown,
            // so one or both counts can be left unset.
            try {
                // Uses the factory and transaction it is given rather than an instance context, so
                // it can be called without constructing the engine.
                var daoIdentity = daoFactory.CreateDaoAgentIdentity(daoTransaction);

                report.IdentificationFailuresQuantity = daoIdentity.GetIdentificationFailureQuantity();
                report.OrphansQuantity = daoIdentity.GetOrphansQuantity();
            }
            catch (Exception exp) {
                logger.Error("An error occurred while populating metrics report", exp);
            }
        }
    }
}
