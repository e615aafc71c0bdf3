/*
 * Keeps an in-memory store of compliance results, one TemplateResult per template and agent pair,
 * each holding one PropertyResult per template property. The store is a static list shared by the
 * single Instance, and every read or write takes the same static lock. Results enter through
 * Create or TryCreate, which check the agent against the database session before adding. Queries
 * filter by template, agent, group scope or property and copy matches with ToList while still
 * inside the lock. GetConformity reduces the stored results to a per-agent score.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using NHibernate;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Conformity.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity.Models;

// ReSharper disable PossibleNullReferenceException

namespace Miletia.Manager.Conformity
{
    public sealed class ConformityDataManager : IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Guards every access to _data; Monitor locks are reentrant, so methods that already hold
        /// it can call Get(int, int) safely.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Static, so all access goes through the same list no matter which reference is used; at
        /// most one entry per template and agent pair is kept by Create's duplicate check.
        /// </summary>
        private static readonly List<TemplateResult> _data = new List<TemplateResult>();
        private static ConformityDataManager _instance;
        /// <summary>
        /// Initialized during static type setup, so the instance exists as soon as the class is
        /// first touched.
        /// </summary>
        public static readonly ConformityDataManager Instance = LazyInitializer.EnsureInitialized(ref _instance, () => new ConformityDataManager());
        private ConformityDataManager()
        {
            _logger = Logger.GetLogger(this, "Compliance");
        }

        public bool InitializationFinished { get; internal set; }
        public TemplateResult Get(ConformityTemplatePoco template, IEnrolledAgentInfo agent)
        {
            return Get(template.Id, agent.Id);
        }
        /// <summary>
        /// SingleOrDefault throws if a pair were stored twice; Create's check under the lock
        /// prevents that.
        /// </summary>
        private TemplateResult Get(int templateId, int agentId)
        {
            lock (_locker)
            {
                return _data.SingleOrDefault(x => x.TemplateId == templateId && x.AgentId == agentId);
            }
        }
        public TemplateResult Create<T>(DaoTransaction daoTransaction, ConformityTemplatePoco template, T agent) where T : AgentGroupBasePoco, IEnrolledAgentInfo
        {
            if (template == null) { throw new ArgumentNullException(nameof(template)); }
            if (agent == null) { throw new ArgumentNullException(nameof(agent)); }
            if (agent.Removed)
                throw new ConformityException("Agent is removed");
            if (agent.EnrollementState != EnrollementState.Enrolled)
                throw new ConformityException("Agent must be enrolled");
            if (agent.Licence != LicenseType.Agent)
                throw new ConformityException("Agent cannot be the manager");
            if (!agent.Group.HasValue || agent.Group <= 0)
                throw new ConformityException("Agent must be in group for compliance");

            // Group.Value is safe here because the previous check rejects a missing or
            // non-positive group.
            var agentGroup = daoTransaction.Session.Load<GroupManual>(agent.Group.Value);

            if (!ManagerCommon.IsGranted(template.GroupsGranted, agentGroup, null))
                throw new ConformityException("Agent group is not granted for this template");
            // inicializace properties
            if (template.Properties == null) throw new ConformityException("Template properties must be initialized");
            // Forces the lazily loaded Properties collection to load so the count check and
            // projection below can enumerate it.
            NHibernateUtil.Initialize(template.Properties);
            if (template.Properties.Count == 0)
                throw new ConformityException("Template must have at least one property");

            // Each property gets an empty PropertyResult and the template Result starts as null,
            // meaning not yet evaluated.
            var list = template.Properties.Select(x => new PropertyResult(x.Id, agent.Id)).ToList();

            var result = new TemplateResult
            {
                TemplateId = template.Id,
                AgentId = agent.Id,
                AgentFamily = agent.OSFamily,
                AgentGroupId = agentGroup.Id,
                Result = null,
                PropertyResults = list
            };
            // The duplicate check and the Add must share one lock hold, or two threads could both
            // see no entry and both add.
            lock (_locker)
            {
                if (Get(template, agent) == null)
                    _data.Add(result);
                else
                    throw new ConformityException(
                        $"Template result for template id={template.Id} and agent id={agent.Id} already exist");
            }
            return result;
        }
        public void RemoveTemplates(params int[] templates)
        {
            lock (_locker)
            {
                // ToList snapshots the matches first, since removing from a List while enumerating
                // it throws.
                foreach (var item in _data.Where(x => templates.Contains(x.TemplateId)).ToList())
                    _data.Remove(item);
            }
        }
        public bool RemoveAgents(params int[] agents)
        {
            lock (_locker)
            {
                foreach (var item in _data.Where(x => agents.Contains(x.AgentId)).ToList())
                    _data.Remove(item);
                // Reports whether any entry for the given agents is left after the removal.
                return !_data.Any(x => agents.Contains(x.AgentId));
            }
        }
        public IList<TemplateResult> GetResults(ConformityTemplatePoco template, int[] scope)
        {
            lock (_locker)
            {
                var results = _data.Where(x => x.TemplateId == template.Id);
                // A null scope means no group filtering; an empty array matches nothing.
                if (scope != null)
                    results = results.Where(x => scope.Contains(x.AgentGroupId));
                // ToList runs the deferred query before the lock is released.
                return results.ToList();
            }
        }
        public void PrintDataSizeInLogs(bool forceLog = false)
        {
            // Serializing the whole store is costly, so it is skipped unless forced or debug
            // logging is on.
            if (!forceLog && !_logger.IsDebug) return;

            long size = 0;
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                lock (_locker)
                    formatter.Serialize(ms, _data);
                size = ms.Length;
            }
            var msg = "Size of computed conformity in memory using binary serializer is " + Utils.FormatSize(size);
            if (forceLog)
                _logger.Info(msg);
            else
                _logger.Debug(msg);
        }
        /// <summary>
        /// Returns false both when the pair already exists and when creation throws; the exception
        /// is discarded.
        /// </summary>
        public bool TryCreate(DaoTransaction daoTransaction, int templateId, int agentId)
        {
            // The lock is held across Create, including its database loads, so other store access
            // waits until it finishes.
            lock (_locker)
            {
                if (Get(templateId, agentId) == null)
                {
                    try
                    {
                        Create(daoTransaction, templateId, agentId);
                        return true;
                    }
                    catch
                    {
                        // cannot create result
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Validates the ids, loads agent and template in the caller's session, then delegates to
        /// the generic Create, which throws if the pair already exists.
        /// </summary>
        public void Create(DaoTransaction daoTransaction, int templateId, int agentId)
        {
            if (agentId <= 0)
                throw new ArgumentOutOfRangeException(nameof(agentId), agentId, "agent id should be greater than 0");

            if (templateId <= 0)
                throw new ArgumentOutOfRangeException(nameof(templateId), templateId, "template id should be greater than 0");

            var agent = daoTransaction.Session.Load<ConformityAgentDetailPoco>(agentId);
            if (agent == null)
                throw new ObjectNotFoundException(agentId, typeof(ConformityAgentDetailPoco));

            var template = daoTransaction.Session.Load<ConformityTemplatePoco>(templateId);
            if (template == null)
                throw new ObjectNotFoundException(templateId, typeof(ConformityTemplatePoco));

            Create(daoTransaction, template, agent);
        }
        /// <summary>
        /// Returns the stored list itself, not a copy, or null when no entry exists; changes made
        /// by the caller affect the store outside the lock.
        /// </summary>
        public IList<PropertyResult> GetResultsForDevice(int templateId, int agentId)
        {
            lock (_locker)
            {
                var templateResult = _data.SingleOrDefault(x => x.TemplateId == templateId && x.AgentId == agentId);
                return templateResult?.PropertyResults;
            }
        }
        public int[] GetAgentTemplateIds(int agentId)
        {
            lock (_locker)
            {
                return _data.Where(x => x.AgentId == agentId).Select(x => x.TemplateId).ToArray();
            }
        }
        /// <summary>
        /// Flattens property results across matching entries; with agentId null every agent is
        /// searched, and a null userScope skips group filtering.
        /// </summary>
        public IList<PropertyResult> GetPropertyResults(int propertyId, int[] userScope, int? agentId = null)
        {
            lock (_locker)
            {
                var tmp = agentId == null ? _data : _data.Where(x => x.AgentId == agentId);
                if (userScope != null)
                    tmp = tmp.Where(x => userScope.Contains(x.AgentGroupId));
                return tmp
                    .SelectMany(x => x.PropertyResults)
                    .Where(x => x.PropertyId == propertyId)
                    .ToList();
            }
        }
        /// <summary>
        /// Returns each template, once, that has an entry for one of the agents containing at least
        /// one of the given properties.
        /// </summary>
        public IList<int> GetTemplatesForProperties(IList<int> agents, IList<int> propertyIds)
        {
            lock (_locker)
            {
                return _data
                    .Where(x => agents.Contains(x.AgentId) && x.PropertyResults.Any(pr => propertyIds.Contains(pr.PropertyId)))
                    .Select(x => x.TemplateId)
                    .Distinct()
                    .ToList();
            }
        }
        public IList<int> GetTemplates(IList<int> agents)
        {
            lock (_locker)
            {
                return _data
                    .Where(x => agents.Contains(x.AgentId))
                    .Select(x => x.TemplateId)
                    .Distinct()
                    .ToList();
            }
        }
        /// <summary>
        /// Edits the inner PropertyResults lists only; the outer list is not changed, so no
        /// snapshot is needed.
        /// </summary>
        public void RemovePropertyResults(int templateId, int propertyId)
        {
            lock (_locker)
            {
                foreach (var item in _data.Where(x => x.TemplateId == templateId))
                {
                    item.PropertyResults.RemoveAll(x => x.PropertyId == propertyId);
                }
            }
        }
        /// <summary>
        /// Unlike GetResultsForDevice, a missing entry yields a new empty list rather than null,
        /// while a found entry still returns the stored list.
        /// </summary>
        public IList<PropertyResult> GetPropertyResults(int templateId, int agentId)
        {
            lock (_locker)
            {
                var result = Get(templateId, agentId);
                if (result != null)
                    return result.PropertyResults;
            }
            return new List<PropertyResult>();
        }
        /// <summary>
        /// Scores each agent as the share of its template results that are true, keyed by agent id.
        /// </summary>
        public IDictionary<int, double?> GetConformity(IList<int> groups, int? agentId, bool excludeAndroidAgent, int[] excludedTemplates)
        {
            // Required non-null because Contains is called on it for every entry; an empty array
            // excludes nothing.
            if (excludedTemplates == null) throw new ArgumentNullException(nameof(excludedTemplates));
            lock (_locker)
            {
                IEnumerable<TemplateResult> templates = _data;
                templates = templates.Where(x => !excludedTemplates.Contains(x.TemplateId));

                // vykašleme se na android
                if (excludeAndroidAgent)
                    templates = templates.Where(x => x.AgentFamily != OSFamily.Android);

                // Here both null and an empty list mean no group filter, unlike the scope
                // arguments elsewhere.
                if (groups != null && groups.Count > 0)
                    templates = templates.Where(x => groups.Contains(x.AgentGroupId));

                if (agentId != null)
                    templates = templates.Where(x => x.AgentId == agentId);
                var result = templates
                    .GroupBy(x => x.AgentId, x => x.Result)
                    .ToDictionary(
                        x => x.Key,
                        x =>
                        {
                            // An agent whose results are all unevaluated scores null instead of
                            // zero.
                            if (x.All(y => y == null)) return (double?)null;
                            // Null counts as 0 once any result is known: true, false and null give
                            // (1 + 0 + 0) / 3 ≈ 0.33.
                            return x.Average(y => y == null || !y.Value ? 0 : 1);
                        }
                    );

                return result;
            }
        }
        /// <summary>
        /// Keeps an entry only when both its template and its agent are in the given lists.
        /// </summary>
        public IList<TemplateResult> GetAll(IList<int> agentIds, IList<int> templateIds)
        {
            lock (_locker)
            {
                return _data
                    .Where(x => templateIds.Contains(x.TemplateId) && agentIds.Contains(x.AgentId))
                    .ToList();
            }
        }
        public IList<PropertyResult> GetAllPropertyResultsForAgent(int agentId)
        {
            lock (_locker)
            {
                return _data
                    .Where(x => x.AgentId == agentId)
                    .SelectMany(x => x.PropertyResults)
                    .ToList();
            }
        }
        public IList<PropertyResult> GetAllPropertyResultsForTemplate(int templateId)
        {
            lock (_locker)
            {
                return _data
                    .Where(x => x.TemplateId == templateId)
                    .SelectMany(x => x.PropertyResults)
                    .ToList();
            }
        }
        /// <summary>
        /// List.Remove removes only the first entry equal to templateResult and returns false if
        /// none is found.
        /// </summary>
        public bool Remove(TemplateResult templateResult)
        {
            lock (_locker)
            {
                return _data.Remove(templateResult);
            }
        }
        /// <summary>
        /// Clears the shared static store, so every user of Instance loses all results, not just
        /// the caller.
        /// </summary>
        public void Dispose()
        {
            lock (_locker)
            {
                _data.Clear();
            }
        }
    }
}
