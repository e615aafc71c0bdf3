/*
 * Decides, for each piece of data an agent sends, whether that agent is blocked, using one
 * process-wide instance that holds the filter settings and a bounded list of allowed agents.
 * BlockNotAllowedAgent first gathers every identifier the data carries through
 * ExtractAgentIdentifiers and checks the request address against the allowed networks.
 * IsFilteredAgent then classifies the agent by wrapper revision, and IsBlockingAgent turns that
 * verdict into a block decision. IsBlockingAgent also adds filtered agents to the list or removes
 * agents that are no longer filtered. The list is shared across requests and touched only under
 * _allowedAgentsLocker. GetFilteredAgentsAllowed reads it the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;
using Miletia.Web.Manager.Models.Miletia;

namespace Miletia.Web.Manager.Engine
{
    public class AgentModeratorEngine
    {
        #region Singleton instantiation

        /// <summary>
        /// Lazy with its default thread-safety mode runs the private constructor at most once, on
        /// first access to Instance, so every caller shares the same list and settings.
        /// </summary>
        private static readonly Lazy<AgentModeratorEngine> lazy = new Lazy<AgentModeratorEngine>(() => new AgentModeratorEngine());

        /// <summary>
        /// Allowed filtered agents; grows only up to _settings.AllowListSize and is read or changed
        /// only while holding _allowedAgentsLocker.
        /// </summary>
        private readonly IList<AgentRequestInfo> _allowedAgents;
        private readonly AgentFilterSettings _settings;

        public static AgentModeratorEngine Instance
        {
            get
            {
                return AgentModeratorEngine.lazy.Value;
            }
        }

        private AgentModeratorEngine()
        {
            this._allowedAgents = new List<AgentRequestInfo>();
            this._settings = new AgentFilterSettings();
        }

        #endregion

        /// <summary>
        /// Static lock for _allowedAgents; with a single instance it guards the one list in the
        /// process.
        /// </summary>
        private static readonly object _allowedAgentsLocker = new object { };

        /// <summary>
        /// Collects every non-empty identifier: the wrapper's own, then for an ExtendedWrapper with
        /// an identity its agent and security identifiers, one per network card and one taken from
        /// the generated hash.
        /// </summary>
        private Guid[] ExtractAgentIdentifiers(Wrapper wrapper)
        {
            if (wrapper == null)
                throw new ArgumentNullException("wrapper");

            IList<Guid> agentIdentifiers = new List<Guid>();

            if (wrapper.AgentIdentifier != Guid.Empty)
                agentIdentifiers.Add(wrapper.AgentIdentifier);

            ExtendedWrapper wrapperRev2 = wrapper as ExtendedWrapper;
            if (wrapperRev2 != null)
            {
                var agentIdentity = wrapperRev2.AgentIdentity;
                if (agentIdentity != null)
                {
                    if (agentIdentity.AgentIdentifier != Guid.Empty)
                        agentIdentifiers.Add(agentIdentity.AgentIdentifier);

                    if (agentIdentity.SecurityIdentifier != Guid.Empty)
                        agentIdentifiers.Add(agentIdentity.SecurityIdentifier);

                    var networkCards = agentIdentity.NetworkCards;
                    if (networkCards != null && networkCards.Length > 0)
                    {
                        foreach (var nc in networkCards)
                        {
                            // Example: "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E" (12 hex digits),
                            // and the loop appends 20 zeros to reach the 32 digits the Guid
                            // constructor accepts.
                            string strGuid = nc.MacAddress.Replace(":", string.Empty);
                            while (strGuid.Length < 32)
                                strGuid += "0";

                            // The Guid constructor throws FormatException when the padded text is
                            // not hex or is longer than 32 characters, and that exception leaves
                            // BlockNotAllowedAgent.
                            Guid ncGuid = new Guid(strGuid);
                            agentIdentifiers.Add(ncGuid);
                        }
                    }

                    string strHash = agentIdentity.GeneratedHash;
                    if (strHash != null)
                    {
                        // Only the regex group named "guid" is used; a hash with no match or an
                        // unparsable group adds nothing and raises no error.
                        Match match = Constants.GUID_REGEX.Match(strHash);
                        Guid hashGuid;
                        if (match != null && match.Success && Guid.TryParse(match.Groups["guid"].Value, out hashGuid))
                            agentIdentifiers.Add(hashGuid);
                    }
                }
            }

            // Distinct drops repeats, for example when the identity repeats the wrapper's
            // AgentIdentifier; the log messages use First() of this array.
            return agentIdentifiers.Distinct().ToArray();
        }

        /// <summary>
        /// Indicates whether the agent sending the data must be blocked or not.
        /// </summary>
        /// <param name="wrapper">Current sent data</param>
        /// <param name="ipAddress">Address of the request</param>
        /// <returns>True if we must block</returns>
        public bool BlockNotAllowedAgent(Wrapper wrapper, string ipAddress)
        {
            if (wrapper == null)
                throw new ArgumentNullException("wrapper");

            // Returning here skips extraction entirely, so the allowed list is never touched while
            // filtering is disabled.
            if (_settings.AgentFilter == AgentFilter.Disabled)
                return false;   // No filtering

            bool blockAgent = false;
            Guid[] agentIdentifiers = ExtractAgentIdentifiers(wrapper);

            // Data carrying no identifier at all is let through and nothing is recorded.
            if (agentIdentifiers.Any())
            {
                var info = new AgentRequestInfo(agentIdentifiers, ipAddress);

                // The network check uses the address of the request, before the agent reports its own
                var requestIpAddress = info.IpAddress;
                // A null AllowedNetworks treats every address as allowed, while an empty
                // collection allows none.
                bool fromAllowedNetwork = _settings.AllowedNetworks == null
                    || _settings.AllowedNetworks.Any(x => x.Contains(requestIpAddress));

                bool isFilteredAgent = IsFilteredAgent(info, wrapper);
                bool allowFilteredAgent = false;
                // For an agent outside the filter allowFilteredAgent stays false, and
                // IsBlockingAgent only looks at it when isFilteredAgent is true.
                if (isFilteredAgent)
                {
                    allowFilteredAgent = fromAllowedNetwork;
                }

                if ((blockAgent = IsBlockingAgent(info, isFilteredAgent, allowFilteredAgent)))
                    Logger.GetLogger(this, "FilteredAgents").Info(string.Format("Agent is denied : {0} ({1})", info.AgentIdentifiers.First(), info.IpAddress));
            }

            return blockAgent;
        }

        /// <summary>
        /// Indicates whether the agent falls under the filter or not.
        /// </summary>
        /// <param name="info">Request information</param>
        /// <param name="wrapper">Current sent data</param>
        /// <returns></returns>
        private bool IsFilteredAgent(AgentRequestInfo info, Wrapper wrapper)
        {
            // Besides returning the verdict, this overwrites info's address and version with what
            // the agent reports in its AgentInfo.
            if (info == null)
                throw new ArgumentNullException("info");

            if (wrapper == null)
                throw new ArgumentNullException("wrapper");

            bool isFilteredAgent;

            // Rev 1 : Legacy agent
            if (wrapper.Revision == "rev-1")
            {
                // Only the exact revision string "rev-1" counts as legacy; any other value, null
                // included, takes the heritage branch.
                info.IsLegacy = true;

                var data = wrapper.Object as Wrapper.WrapperMulti;
                if (data != null)
                {
                    // SingleOrDefault throws InvalidOperationException if the multi-wrapper holds
                    // more than one AgentInfo; with none, info keeps the request address and no
                    // version.
                    var agentInfo = data.SingleOrDefault(x => x is Miletia.Common.Agent.AgentInfo) as Miletia.Common.Agent.AgentInfo;
                    if (agentInfo != null)
                    {
                        info.SetIpAddress(agentInfo.IpAddress);
                        info.Version = new Version(agentInfo.DeviceAgentVersion);
                    }
                }

                // Is it legacy ?
                isFilteredAgent = _settings.AgentFilter.HasFlag(AgentFilter.OnlyLegacy);
            }

            // Other revisions : Heritage agent
            else
            {
                var wrapperRev2 = wrapper as ExtendedWrapper;
                if (wrapperRev2 != null)
                {
                    var agentInfo = wrapperRev2.Object as Miletia.Common.Agent.AgentInfo;
                    if (agentInfo != null)
                    {
                        info.SetIpAddress(agentInfo.IpAddress);
                        info.Version = new Version(agentInfo.DeviceAgentVersion);
                    }
                }

                // Is it heritage agent ?
                isFilteredAgent = _settings.AgentFilter.HasFlag(AgentFilter.OnlyHeritage);
            }

            // Example: with only the OnlyLegacy flag set, "rev-1" data is filtered and any other
            // revision is not.
            return isFilteredAgent;
        }

        /// <summary>
        /// Indicates whether the agent must be blocked, and keeps the allowed list up to date.
        /// </summary>
        /// <param name="info">Request information</param>
        /// <param name="isFilteredAgent">Whether the agent falls under the filter</param>
        /// <param name="allowFilteredAgent">Whether a filtered agent comes from an allowed network</param>
        /// <returns></returns>
        private bool IsBlockingAgent(AgentRequestInfo info, bool isFilteredAgent, bool allowFilteredAgent)
        {
            // A filtered agent is blocked at once, without taking the lock, when the list size is
            // zero or its request address is outside the allowed networks. Otherwise only a
            // filtered agent that finds the list full is blocked.
            if (info == null)
                throw new ArgumentNullException("info");

            // No more list or agent is not allowed
            if ((isFilteredAgent && _settings.AllowListSize == 0)
                || (isFilteredAgent && !allowFilteredAgent))
                return true;

            bool blockAgent = false;
            lock (_allowedAgentsLocker)
            {
                // Matching relies on AgentRequestInfo.Equals; several entries may match, and all
                // of them are removed in the branch below.
                AgentRequestInfo[] registeredAgents = this._allowedAgents.Where(x => x.Equals(info)).ToArray();
                // An agent that is now outside the filter frees every slot it held, making room
                // for others.
                if (!isFilteredAgent && registeredAgents.Length > 0)
                {
                    // not a legacy, but in the list
                    foreach (var reg in registeredAgents)
                        this._allowedAgents.Remove(reg);

                    Logger.GetLogger(this, "FilteredAgents").Info(string.Format("Remove agent from allowed list : {0} ({1})", info.AgentIdentifiers.First(), info.IpAddress));
                }
                else if (isFilteredAgent)
                {
                    // Registered ?
                    if (registeredAgents.Length == 0)
                    {
                        // Add it
                        if (this._allowedAgents.Count < _settings.AllowListSize)
                        {
                            this._allowedAgents.Add(info);
                            Logger.GetLogger(this, "FilteredAgents").Info(string.Format("Agent added to allowed list : {0} ({1})", info.AgentIdentifiers.First(), info.IpAddress));
                        }
                        else
                        {
                            // Example: with AllowListSize 3 and three other agents registered, a
                            // fourth filtered agent is blocked each time until a slot is freed by
                            // a removal.
                            blockAgent = true;
                            Logger.GetLogger(this, "FilteredAgents").Warn(string.Format("Allowed list is full, unable to add agent : {0} ({1})", info.AgentIdentifiers.First(), info.IpAddress));
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this, "FilteredAgents").Debug(string.Format("Agent is already in the allowed list : {0} ({1})", info.AgentIdentifiers.First(), info.IpAddress));
                    }
                }
            }

            return blockAgent;
        }

        /// <summary>
        /// Copies the list to an array under the lock so callers get a snapshot; Settings is the
        /// engine's own settings object, not a copy.
        /// </summary>
        public FilteredAgentsInfo GetFilteredAgentsAllowed()
        {
            lock (_allowedAgentsLocker)
            {
                return new FilteredAgentsInfo
                {
                    Devices = this._allowedAgents.ToArray(),
                    Settings = this._settings
                };
            }
        }
    }
}
