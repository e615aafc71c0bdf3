/*
 * Evaluates agents against compliance templates, keeping one TemplateResult per agent and template
 * in the shared ConformityDataManager cache and storing each outcome in the database. Start caches
 * results for agents in each template's scope. CleanAgentsConformityStateAndLaunchCalculation then
 * runs a background thread that removes stale results, creates missing ones, evaluates each agent
 * through DoConformityCalculation and saves the outcomes. Each property is read from the agent by
 * reflection or a DAO and compared by unit type and comparator. A lock-guarded list flags
 * templates in progress, refresh requests bracket each batch, and three static semaphores cap
 * concurrent work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Miletia.Async;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.ThreadUtils;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Conformity.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity.Models;
using NHibernate;

namespace Miletia.Manager.Conformity
{
    public class ConformityEngine : IEngine, IDaoExtension
    {
        /// <summary>
        /// Serves both as the IDaoExtension name and as the logger category passed in the
        /// constructor.
        /// </summary>
        internal const string DAO_EXTENSION_NAME = "Compliance";
        /// <summary>
        /// Receives RefreshConformity with the template ids twice per batch: when
        /// SetConformityCalculationState starts it and when SetCalculationAsFinishedForTemplate
        /// ends it.
        /// </summary>
        private readonly AsyncRequestEngine _asyncRequestEngine = AsyncRequestEngine.Instance;
        private readonly DaoFactory _daoFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards every read and write of currentTemplateProcessed, which several background
        /// threads touch concurrently.
        /// </summary>
        private readonly object conformityListLock = new object();
        private readonly List<int> currentAgentProcessed = new List<int>();
        /// <summary>
        /// Ids of templates whose results are being rebuilt. Each id is held at most once, so it
        /// acts as a flag rather than a count, and whichever overlapping batch finishes a template
        /// first clears it.
        /// </summary>
        private readonly List<int> currentTemplateProcessed = new List<int>();
        /// <summary>
        /// Shared in-memory store of TemplateResult objects keyed by template and agent. Every
        /// calculation writes into it, and SaveTemplateResultsInDatabase copies from it to the
        /// database.
        /// </summary>
        protected readonly ConformityDataManager _dataManager;
        /// <summary>
        /// Splits option and range parts inside property strings, for example the two bounds of an
        /// interval value such as 10;20. It is stripped from type paths before reflection.
        /// </summary>
        public const string PropertySeparator = ";";
        private static readonly ConformityEngine _instance;
        /// <summary>
        /// Static, so the limits apply across every batch thread in the process: up to 100 agents
        /// evaluated at once, 100 group updates and 25 concurrent database saves. A semaphore is
        /// not re-entrant, so each stage releases its slot before the next stage takes a new one.
        /// </summary>
        private static Semaphore poolCalculation = new Semaphore(100, 100);
        private static Semaphore poolGroupUpdate = new Semaphore(100, 100);
        private static Semaphore poolSaveInDatabase = new Semaphore(25, 25);
        /// <summary>
        /// Built once through LazyInitializer on _instance, with a fresh DaoFactory, when the type
        /// is initialised. The protected constructor lets subclasses build their own instance with
        /// another factory.
        /// </summary>
        public static readonly ConformityEngine Instance = LazyInitializer.EnsureInitialized(ref _instance, () => new ConformityEngine(new DaoFactory()));

        /// <summary>
        /// Binds the logger to the extension name and takes the process-wide data manager, so every
        /// instance shares one cache.
        /// </summary>
        protected ConformityEngine(DaoFactory daoFactory)
        {
            _logger = Logger.GetLogger(this, DAO_EXTENSION_NAME);
            _daoFactory = daoFactory;
            _dataManager = ConformityDataManager.Instance;
        }

        string IDaoExtension.Name
        {
            get { return DAO_EXTENSION_NAME; }
        }

        bool IDaoExtension.RunSynchronously
        {
            get { return false; }
        }

        void IDaoExtension.Start()
        {
            Start();
        }

        /// <summary>
        /// Runs the full initial load synchronously on the calling thread; only the follow-up
        /// calculation runs in the background. A failure is logged and rethrown, so the caller sees
        /// it and the success message is not written.
        /// </summary>
        private void Start()
        {
            _logger.Info("############################ Initialize Conformity Engine #############################");

            try
            {
                UpdateConformity();
            }
            catch
            {
                _logger.Info("############################ Conformity Engine has been initialized with failure #############################");
                throw;
            }

            _logger.Info("############################ Conformity Engine has been successfully initialized #############################");
        }

        /// <summary>
        /// Builds the cache from scratch. For each template it creates a result for every enrolled
        /// agent in scope and gathers the agents in scope that are not enrolled. It then launches
        /// one background pass that removes the results of those agents and computes the others for
        /// all templates. InitializationFinished is set before that pass starts, so the cache
        /// counts as loaded while values are still being calculated.
        /// </summary>
        private void UpdateConformity()
        {
            var daoTransaction = _daoFactory.CreateDaoTransaction();
            try
            {
                // The read-only session serves only lookups and Create calls and is closed in the
                // finally block; the background pass opens its own transactions.
                daoTransaction.Begin(false);
                daoTransaction.IsReadOnly = true;
                var daoAgent = _daoFactory.CreateDaoAgent(daoTransaction);
                var templates = _daoFactory.CreateDaoConformity(daoTransaction).GetAll();
                _logger.Info($"{templates.Count} templates found");

                var templateIds = templates.Select(x => x.Id).ToList();
                var agentsToAdd = new List<int>();
                var allAgentsInConformitiesGroups = new List<int>();

                foreach (var template in templates)
                {
                    var agents = daoAgent.GetEnrolledInScope(template, false);
                    var agentsToExcludeFromScope = daoAgent.GetNotEnrolledInScope(template, false);

                    // Union removes duplicates, so an agent out of scope for several templates is
                    // listed once; for example [1,2] then [2,3] gives [1,2,3]. This list is filled
                    // even for templates with no enrolled agents.
                    allAgentsInConformitiesGroups = allAgentsInConformitiesGroups.Union(agentsToExcludeFromScope).ToList();
                    // A template without enrolled agents creates nothing here but still takes part
                    // in the later calculation through templateIds.
                    if (agents.Count <= 0)
                        continue;

                    agentsToAdd = agentsToAdd.Union(agents).ToList();

                    var stopwatch = Stopwatch.StartNew();
                    // Creates the cached result of each agent for this template before any
                    // property is evaluated; the pass value is filled later by
                    // CreateOrUpdateConformityForOneAgent.
                    Utils.Do(agents, x => _dataManager.Create(daoTransaction, template.Id, x));
                    stopwatch.Stop();
                    _logger.Info($"Template {template.Id} : {agents.Count} agents processed in {stopwatch.ElapsedMilliseconds} ms");
                }

                _logger.Info($"Initialization finished for {agentsToAdd.Count} agents");
                _dataManager.InitializationFinished = true;
                _dataManager.PrintDataSizeInLogs(true);

                // Every template id is passed as both the old and the new set. Removal therefore
                // covers all templates for the non-enrolled agents, and calculation covers all
                // templates for the enrolled ones.
                if (agentsToAdd.Count > 0 || allAgentsInConformitiesGroups.Count > 0)
                    CleanAgentsConformityStateAndLaunchCalculation("Init", agentsToAdd, allAgentsInConformitiesGroups, templateIds, templateIds);
            }
            catch (Exception ex)
            {
                _logger.Error("Loading conformity failed", ex);
                throw;
            }
            finally
            {
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// Flags each template as in progress, then asks the async engine to refresh them. Null or
        /// empty input only logs a warning and sends no refresh. Ids that cannot be flagged, such
        /// as zero or negative ones, are logged and still included in the refresh.
        /// </summary>
        private void SetConformityCalculationState(IList<int> templates)
        {
            if (templates == null || templates.Count == 0)
            {
                _logger.Warn("No template to process");
                return;
            }

            foreach (var id in templates)
            {
                if (!AddTemplateToProcessingList(id))
                    _logger.Warn($"Template {id} was not added into processing list, skip it.");
            }

            _asyncRequestEngine.RefreshConformity(templates.ToArray());
        }

        /// <summary>
        /// Recomputes one agent. Every template granted to the agent is evaluated when it is in the
        /// requested list, and cached results of templates no longer granted are dropped from
        /// memory. Argument checks throw to the caller. Failures inside the transaction are logged
        /// and give false; true means the pass ran to its end.
        /// </summary>
        protected bool DoConformityCalculation(int agentId, IList<int> templates, IList<ConformityPropertyType> propertyTypes = null)
        {
            if (agentId <= 0)
                throw new ArgumentException("agent is null on DoConformityCalculation method", "agentId");

            if (templates == null)
                throw new ArgumentNullException("templates", "templates is null on DoConformityCalculation method");

            var daoTransaction = _daoFactory.CreateDaoTransaction();
            try
            {
                daoTransaction.Begin(false);
                daoTransaction.IsReadOnly = true;
                var agent = daoTransaction.Session.Load<ConformityAgentDetailPoco>(agentId);
                if (agent == null)
                    throw new ObjectNotFoundException(agentId, typeof(ConformityAgentDetailPoco));

                // Only agents in the ManagedNormal enrollment state are evaluated; any other state
                // is reported through the InvalidOperationException handler below.
                if (agent.EnrollementState != EnrollementState.ManagedNormal)
                    throw new InvalidOperationException(string.Format("Agent {0} is not enrolled", agentId));

                var daoConformity = _daoFactory.CreateDaoConformity(daoTransaction);
                var templatesOfGroup = daoConformity.GetAllGrantedTo(agent);
                if (templatesOfGroup.Count > 0)
                {
                    var agentFull = _daoFactory.CreateDaoAgent(daoTransaction).Get(agentId);
                    // The propertyTypes argument steers this loop. Null evaluates only the
                    // requested templates, with all their properties. A non-empty list evaluates
                    // only the requested templates, restricted to those types. An empty list also
                    // recomputes every other granted template in full.
                    foreach (var template in templatesOfGroup)
                    {
                        if (templates.Contains(template.Id))
                            CreateOrUpdateConformityForOneAgent(daoTransaction, agentFull, template, propertyTypes);
                        else
                        {
                            if (propertyTypes != null && (propertyTypes.Count == 0 || !propertyTypes.Any()))
                                CreateOrUpdateConformityForOneAgent(daoTransaction, agentFull, template, null);
                        }
                    }
                }

                // Except relies on equality of the template objects. Every template the agent is
                // not granted loses its cached result for this agent; database rows are not
                // touched here.
                var templatesToRemoveFromThisAgent = daoConformity.GetAll().Except(templatesOfGroup).ToList();

                if (templatesToRemoveFromThisAgent.Count > 0)
                {
                    var templateToRemoveIds = templatesToRemoveFromThisAgent.Select(x => x.Id).ToList();
                    var currentCachedTemplateResults = _dataManager.GetAll(new List<int> { agentId }, templateToRemoveIds);
                    RemoveTemplateResults(currentCachedTemplateResults);
                }

                return true;
            }
            catch (ObjectNotFoundException ex)
            {
                _logger.Error("Unable to compute compliance: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                _logger.Error("Unable to compute compliance: " + ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error($"An unexpected error occurred while computing the compliance of the agent {agentId}", ex);
            }
            finally
            {
                daoTransaction.CloseSession();
            }

            return false;
        }

        /// <summary>
        /// Adds the id once and reports whether it is now listed. Ids of zero or below are never
        /// added, so the result for them is false.
        /// </summary>
        private bool AddTemplateToProcessingList(int templateId)
        {
            if (templateId > 0)
            {
                lock (conformityListLock)
                {
                    if (!currentTemplateProcessed.Contains(templateId))
                        currentTemplateProcessed.Add(templateId);
                }
            }

            return IsTemplateInProcessingList(templateId);
        }

        /// <summary>
        /// Removes the id and reports whether it is now absent. For zero or below nothing is
        /// removed and the result is true, since such ids are never listed.
        /// </summary>
        private bool RemoveTemplateFromProcessingList(int templateId)
        {
            if (templateId > 0)
            {
                lock (conformityListLock)
                {
                    if (currentTemplateProcessed.Contains(templateId))
                        currentTemplateProcessed.Remove(templateId);
                }
            }

            return !IsTemplateInProcessingList(templateId);
        }

        /// <summary>
        /// Public check for whether a template's results are being rebuilt; the read is taken under
        /// the same lock as the writes.
        /// </summary>
        public bool IsTemplateInProcessingList(int templateId)
        {
            if (templateId <= 0)
                return false;

            lock (conformityListLock)
            {
                return currentTemplateProcessed.Contains(templateId);
            }
        }

        /// <summary>
        /// Evaluates the agents one after another on the calling thread, between a start and a
        /// finish refresh of the templates, then persists the cached results. The group-update slot
        /// is released before saving, so a save waiting on its own pool does not hold it. Each
        /// agent takes a calculation slot, which limits work only across concurrent batches. The
        /// return value of DoConformityCalculation is ignored, so a failed agent keeps whatever its
        /// cached result holds.
        /// </summary>
        private void LaunchCalculationThreadsForAllAgents(IList<int> agents, IList<int> templates, IList<ConformityPropertyType> propertyTypes = null)
        {
            poolGroupUpdate.WaitOne();

            _logger.Debug($"Calculate compliance for {agents.Count} devices on {templates.Count} templates");
            var stopwatch = Stopwatch.StartNew();

            SetConformityCalculationState(templates);

            foreach (var agentId in agents)
            {
                poolCalculation.WaitOne();
                DoConformityCalculation(agentId, templates, propertyTypes);
                poolCalculation.Release();
            }

            SetCalculationAsFinishedForTemplate(templates);

            stopwatch.Stop();
            _logger.Debug($"Calculating compliance for {agents.Count} devices on {templates.Count} templates took {stopwatch.ElapsedMilliseconds} ms");

            poolGroupUpdate.Release();

            // Saving runs after the templates are marked finished, so a reader may see a template
            // as idle while its rows are still being written.
            SaveTemplateResultsInDatabase(agents, templates);
        }

        /// <summary>
        /// Mirrors cached results into the template result table for the given agents and
        /// templates. A missing row is created, a row whose Compliant differs is updated, and an
        /// equal row is left alone; rows are never deleted here. SingleOrDefault expects at most
        /// one row per agent and template; a duplicate throws, which is logged and stops the loop.
        /// Commit runs in the finally block, so it is attempted even after a logged error.
        /// </summary>
        private void SaveTemplateResultsInDatabase(IList<int> agentIds, IList<int> templateIds)
        {
            poolSaveInDatabase.WaitOne();
            var stopwatch = Stopwatch.StartNew();

            var daoTransaction = _daoFactory.CreateDaoTransaction();
            try
            {
                daoTransaction.Begin(false);
                var daoTemplateResult = _daoFactory.CreateDaoConformityTemplateResult(daoTransaction);
                var currentTemplateResults = daoTemplateResult.GetAll(agentIds, templateIds);
                _logger.Debug($"{currentTemplateResults.Count} template results found in database");

                var results = _dataManager.GetAll(agentIds, templateIds);
                _logger.Debug($"{results.Count} template results found in memory");
                var createCount = 0;
                var editCount = 0;

                foreach (var templateResult in results)
                {
                    // This is a linear search over the loaded rows for each cached result, so n
                    // results against m rows cost n×m comparisons.
                    var value = currentTemplateResults.SingleOrDefault(x => x.TemplateId == templateResult.TemplateId && x.AgentId == templateResult.AgentId);
                    if (value == null)
                    {
                        // Result may be null when the template had no properties to evaluate; it
                        // is stored as it is.
                        value = new ConformityTemplateResultPoco { TemplateId = templateResult.TemplateId, AgentId = templateResult.AgentId, Compliant = templateResult.Result };
                        daoTemplateResult.Save(value);
                        createCount++;
                        continue;
                    }

                    // Unchanged values cause no update, so re-saving an unchanged batch writes
                    // nothing.
                    if (value.Compliant == templateResult.Result)
                        continue;

                    value.Compliant = templateResult.Result;
                    daoTemplateResult.Update(value);
                    editCount++;
                }

                _logger.Debug($"{createCount} conformity results created, {editCount} updated");
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while saving the conformity results in the database", ex);
            }
            finally
            {
                daoTransaction.Commit(_logger);
                daoTransaction.CloseSession();

                stopwatch.Stop();
                _logger.Debug($"Conformity results saved in database in {stopwatch.ElapsedMilliseconds} ms");
            }

            poolSaveInDatabase.Release();
        }

        /// <summary>
        /// Clears the in-progress flag of each template, then sends one refresh for all of them.
        /// When a removal reports the id still present, the code waits 100 ms and logs a warning
        /// before moving on to the next id.
        /// </summary>
        private void SetCalculationAsFinishedForTemplate(IList<int> templates)
        {
            foreach (var id in templates)
            {
                if (!RemoveTemplateFromProcessingList(id))
                {
                    Thread.Sleep(100);
                    _logger.Warn($"Template {id} was not removed from processing list, retry.");
                }
            }

            _asyncRequestEngine.RefreshConformity(templates.ToArray());
        }

        /// <summary>
        /// Rebuilds one cached TemplateResult. The overall Result is reset to null and the
        /// per-property entries are aligned with the template. Properties are then grouped: a group
        /// passes when any member passes, and the template passes only when every group passes. A
        /// Result still null at return means no property was evaluated.
        /// </summary>
        private void CreateOrUpdateConformityForOneAgent(DaoTransaction daoTransaction, AgentPoco agent, ConformityTemplatePoco template, IList<ConformityPropertyType> propertyTypes)
        {
            var templateResult = _dataManager.Get(template, agent);

            if (templateResult == null)
            {
                var agentDetail = daoTransaction.Session.Load<ConformityAgentDetailPoco>(agent.Id);
                templateResult = _dataManager.Create(daoTransaction, template, agentDetail);
            }
            else
            {
                // Resetting to null lets the loop below record failure only by writing false; a
                // Result still null after the loop becomes true.
                templateResult.Result = null;
            }

            var properties = template.Properties;
            // With a filter, only properties of the listed types decide the outcome, so the
            // template can come out true while properties of other types would fail.
            if (properties != null && propertyTypes != null && propertyTypes.Count > 0)
                properties = properties.Where(x => propertyTypes.Contains(x.PropertyType)).ToList();

            // A template with no properties, or none of the filtered types, returns with Result
            // null. SaveTemplateResultsInDatabase stores that null, and ComputeCompliance counts
            // it as not compliant.
            if (properties == null || properties.Count == 0)
                return;

            // Uses the unfiltered property list, so per-property entries always match the whole
            // template even when only some types are recalculated; entries of filtered-out
            // properties keep their previous values.
            CheckPropertyResults(templateResult, template.Properties);

            bool oneFalse = false;
            Dictionary<int, List<ConformityPropertyPoco>> propertiesMergedByPropertyGroup;

            // If any property has group id 0, grouping by property id puts each property alone, so
            // every property must pass.
            if (properties.Any(x => x.PropertyGroupId == 0))
            {
                propertiesMergedByPropertyGroup = properties.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.ToList());
                oneFalse = true;
            }
            else
            {
                // Example: A and B in group 1 and C in group 2. If A passes and B and C fail,
                // group 1 passes and group 2 fails, so the template result is false.
                propertiesMergedByPropertyGroup = properties.GroupBy(x => x.PropertyGroupId).ToDictionary(x => x.Key, x => x.ToList());
            }

            foreach (var propertyGroup in propertiesMergedByPropertyGroup.Values)
            {
                var hasAtLeastOneResult = false;
                foreach (var property in propertyGroup)
                {
                    ConformityResultValue propertyResult = this.CalculateConformityPropertyResult(property, agent, daoTransaction);
                    // CheckPropertyResults has just created one entry per property id of the
                    // template, so the filtered property's entry is found here.
                    var propertyResultTemplate = templateResult.PropertyResults.SingleOrDefault(x => x.PropertyId == property.Id);
                    if (propertyResultTemplate != null)
                    {
                        propertyResultTemplate.Result = propertyResult.Result;
                        propertyResultTemplate.Value = propertyResult.AgentValue;
                    }

                    if (propertyResult.Result)
                    {
                        if (!hasAtLeastOneResult || oneFalse)
                            hasAtLeastOneResult = true;
                    }
                }

                // One passing property is enough for the group. Only a group with no pass writes
                // false, and later groups cannot turn it back.
                if (hasAtLeastOneResult)
                    continue;

                templateResult.Result = false;
            }

            if (!templateResult.Result.HasValue)
                templateResult.Result = true;
        }

        /// <summary>
        /// Aligns the per-property entries of a result with the given property list. Ids without an
        /// entry get a new PropertyResult for the result's agent, and entries whose property id is
        /// not in the list are removed. Example: properties 1, 2, 3 and entries for 2 and 4 leave
        /// entries 2, 1, 3, with 4 dropped.
        /// </summary>
        private void CheckPropertyResults(TemplateResult templateResult, IList<ConformityPropertyPoco> properties)
        {
            IList<int> propertyIds = properties.Select(p => p.Id).ToList();
            IList<int> existingPropertyIds = templateResult.PropertyResults.Select(p => p.PropertyId).ToList();

            // Ajouter les résultats de propriété manquants
            IList<int> missingProperties = propertyIds.Except(existingPropertyIds).ToList();
            if (missingProperties.Count > 0)
            {
                IList<PropertyResult> newPropertyResults = missingProperties.Select(id => new PropertyResult(id, templateResult.AgentId)).ToList();
                templateResult.PropertyResults.AddRange(newPropertyResults);
            }

            // Supprimer les résultats de propriété qui ne sont plus dans la templateResult
            var removedPropertyIds = existingPropertyIds.Except(propertyIds).ToList();
            if (removedPropertyIds.Count > 0)
            {
                List<PropertyResult> toRemove = templateResult.PropertyResults.Where(p => removedPropertyIds.Contains(p.PropertyId)).ToList();
                foreach (PropertyResult property in toRemove)
                {
                    templateResult.PropertyResults.Remove(property);
                }
            }
        }

        /// <summary>
        /// Dispatches on PropertyType to the reader and comparison for that kind of property. An
        /// empty Type or an unhandled kind leaves the initial false result. Notes are evaluated by
        /// the same agent-property reader as tags. Handlers that read list values can return null
        /// when no comparison applies; the fallback below turns that into a result decided by the
        /// comparator alone.
        /// </summary>
        public ConformityResultValue CalculateConformityPropertyResult(ConformityPropertyPoco property, AgentPoco agent, DaoTransaction currentTransaction)
        {
            var result = new ConformityResultValue { Result = false };
            if (!string.IsNullOrEmpty(property.Type))
            {
                switch (property.PropertyType)
                {
                    case ConformityPropertyType.Conf:
                    case ConformityPropertyType.ProtectionStatus:
                        object agentValue = GetAgentValueFromProperty(property, agent);
                        result = CompareAgentValueWithConformityValue(agentValue, property);
                        break;
                    case ConformityPropertyType.FieldType:
                        agentValue = GetAgentValueFromFieldType(property, agent);
                        result = CompareAgentValueWithConformityValue(agentValue, property);
                        break;
                    case ConformityPropertyType.Group:
                        result = CalculateConformityForGroupProperty(property, agent);
                        break;
                    case ConformityPropertyType.Rule:
                        result = CalculateConformityForIncidentProperty(property, agent, currentTransaction);
                        break;
                    case ConformityPropertyType.Tag:
                    case ConformityPropertyType.TagAuto:
                        result = CalculateConformityForTagProperty(property, agent);
                        break;
                    case ConformityPropertyType.Notes:
                        result = CalculateConformityForTagProperty(property, agent);
                        break;
                    case ConformityPropertyType.DeviceSecurity:
                        result = CalculateConformityForDeviceSecurityProperty(property, agent);
                        break;
                    case ConformityPropertyType.Count:
                        agentValue = GetAgentValueFromPropertyCount(property, agent);
                        result = CompareAgentValueWithConformityValue(agentValue, property);
                        break;
                    case ConformityPropertyType.Sum:
                        agentValue = GetAgentValueFromPropertySum(property, agent);
                        result = CompareAgentValueWithConformityValue(agentValue, property);
                        break;
                    case ConformityPropertyType.PatchManagement:
                        result = CalculateConformityForPatchManagementProperty(property, agent, currentTransaction);
                        break;
                    case ConformityPropertyType.CustomTags:
                        result = CalculateConformityForCustomTags(property, agent, currentTransaction);
                        break;
                }
            }

            if (result == null)
            {
                // If result is not set so the computing is in error
                // By default we set the result to false unless for this operation
                // Example : A property need an absence of a not empty value (=' => )
                // If the value has a content so the value is unknown and the operation is false
                // If the value is empty or null then the operation is true because the value is known
                var resultInverseOfOperation = property.Comparator == ConformityOperatorType.Unknown ||
                                               property.Comparator == ConformityOperatorType.NotEqual ||
                                               property.Comparator == ConformityOperatorType.Different;
                // Example: a NotEqual property with no comparable agent value passes, while an
                // Equal property with the same input fails.
                result = new ConformityResultValue
                         {
                             Result = resultInverseOfOperation,
                             AgentValue = null
                         };
            }

            return result;
        }

        /// <summary>
        /// Evaluates a custom field whose numeric id is held in property.Property, so a non-numeric
        /// id makes int.Parse throw into the caller's error handling. A blank stored value fails
        /// whatever the comparator. With the Day unit, a value that DateTime.TryParse reads
        /// (current culture) is compared as a date. An unparsable date reaches the Day check as a
        /// string and fails, unless the comparator is Different and the property value is empty.
        /// </summary>
        private ConformityResultValue CalculateConformityForCustomTags(ConformityPropertyPoco property, AgentPoco agent, DaoTransaction currentTransaction)
        {
            var daoAgent = _daoFactory.CreateDaoAgentCustomField(currentTransaction);

            var customFieldId = int.Parse(property.Property);

            var value = daoAgent.GetCustomFieldValue(agent.Id, customFieldId);

            if (string.IsNullOrWhiteSpace(value))
                return new ConformityResultValue{Result = false};

            if (property.UnitType == ConformityUnitType.Day)
            {
                DateTime valueDate;
                if (DateTime.TryParse(value, out valueDate))
                {
                    return CheckValueHasCorrectTypeAndCompare(valueDate, property);
                }
            }

            return CheckValueHasCorrectTypeAndCompare(value, property);
        }

        /// <summary>
        /// Asks the patch DAO, passing the property's Type and Value, whether the update is
        /// installed on the agent. Equal passes when it is, NotEqual when it is not; other
        /// comparators or a null Value fail. AgentValue reports the pass as Yes or No, not the
        /// install state, so under NotEqual Yes means the update is absent.
        /// </summary>
        private ConformityResultValue CalculateConformityForPatchManagementProperty(ConformityPropertyPoco property, AgentPoco agent, DaoTransaction transaction)
        {
            bool result = false;

            var daoPatchManagement = _daoFactory.Create<DaoPatchManagement>(transaction);
            var conformityResult = new ConformityResultValue {Result = false};

            if (property.Value != null)
            {
                switch (property.Comparator)
                {
                    case ConformityOperatorType.Equal:
                        result = daoPatchManagement.HavingInstalledUpdate(agent, property.Type, property.Value);
                        break;
                    case ConformityOperatorType.NotEqual:
                        result = !daoPatchManagement.HavingInstalledUpdate(agent, property.Type, property.Value);
                        break;
                }
            }
            conformityResult.Result = result;
            conformityResult.AgentValue = result ? "Yes" : "No";
            return conformityResult;
        }

        /// <summary>
        /// Reads a health enum from agent.DeviceSecurity through the property named by the second
        /// dot-separated part of Type, separator removed; a Type with fewer than two parts throws.
        /// The words enabled, disabled and not monitored map to GOOD, POOR and NOT_MONITORED,
        /// anything else to INVALID, and the enum names are compared with wildcards. Example: no
        /// DeviceSecurity object and Value not monitored under Equal gives NOT_MONITORED on both
        /// sides, so it passes. A null Value leaves false with AgentValue not monitored.
        /// </summary>
        private ConformityResultValue CalculateConformityForDeviceSecurityProperty(ConformityPropertyPoco property, AgentPoco agent)
        {
            bool result = false;

            string type = property.Type.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries)[1];
            string securityProviderHealthValueString = string.Empty;
            var returnValue = new ConformityResultValue { Result = false, AgentValue = "not monitored" };
            WSC_SECURITY_PROVIDER_HEALTH securityProviderHealthValue = WSC_SECURITY_PROVIDER_HEALTH.INVALID;
            if (agent.DeviceSecurity != null)
            {
                // If no property of that name exists, the agent string stays empty, so Equal fails
                // and Different passes.
                PropertyInfo propertyInfo = agent.DeviceSecurity.GetType().GetProperty(type.Replace(PropertySeparator, ""));
                if (propertyInfo != null)
                {
                    securityProviderHealthValue = (WSC_SECURITY_PROVIDER_HEALTH) (propertyInfo.GetValue(agent.DeviceSecurity, null));
                    securityProviderHealthValueString = securityProviderHealthValue.ToString();
                }
            }
            else
            {
                // Only the string is set here; the enum stays INVALID, so the displayed AgentValue
                // below falls into the default branch.
                securityProviderHealthValueString = WSC_SECURITY_PROVIDER_HEALTH.NOT_MONITORED.ToString();
            }
            if (property.Value != null)
            {
                WSC_SECURITY_PROVIDER_HEALTH valueProperty = WSC_SECURITY_PROVIDER_HEALTH.INVALID;
                switch (property.Value)
                {
                    case "enabled":
                        valueProperty = WSC_SECURITY_PROVIDER_HEALTH.GOOD;
                        break;
                    case "disabled":
                        valueProperty = WSC_SECURITY_PROVIDER_HEALTH.POOR;
                        break;
                    case "not monitored":
                        valueProperty = WSC_SECURITY_PROVIDER_HEALTH.NOT_MONITORED;
                        break;
                }
                switch (property.Comparator)
                {
                    case ConformityOperatorType.Equal:
                        result = CompareLikeString(securityProviderHealthValueString, valueProperty.ToString());
                        break;
                    case ConformityOperatorType.Different:
                        result = !CompareLikeString(securityProviderHealthValueString, valueProperty.ToString());
                        break;
                }
                switch (securityProviderHealthValue)
                {
                    case WSC_SECURITY_PROVIDER_HEALTH.GOOD:
                        returnValue.AgentValue = "enabled";
                        break;
                    case WSC_SECURITY_PROVIDER_HEALTH.POOR:
                        returnValue.AgentValue = "disabled";
                        break;
                    case WSC_SECURITY_PROVIDER_HEALTH.NOT_MONITORED:
                        returnValue.AgentValue = "not monitored";
                        break;
                    default:
                        returnValue.AgentValue = "not monitored";
                        break;
                }
            }
            returnValue.Result = result;
            return returnValue;
        }

        /// <summary>
        /// Shared by Tag, TagAuto and Notes. It reads the agent property named by the second
        /// dot-separated part of Type and compares it through CheckValueHasCorrectTypeAndCompare; a
        /// non-string property reads as null and is compared as empty. A missing property fails,
        /// and a Type with fewer than two parts throws.
        /// </summary>
        private ConformityResultValue CalculateConformityForTagProperty(ConformityPropertyPoco property, AgentPoco agent)
        {
            var result = new ConformityResultValue { Result = false };
            string type = property.Type.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries)[1];
            PropertyInfo propertyInfo = agent.GetType().GetProperty(type.Replace(PropertySeparator, ""));
            if (propertyInfo != null)
            {
                string value_str = propertyInfo.GetValue(agent, null) as string;

                result = CheckValueHasCorrectTypeAndCompare(value_str, property);
            }
            return result;
        }

        /// <summary>
        /// Matches rule names case-insensitively after trimming both sides. Enabled passes when the
        /// agent has a normal monitoring rule with the configured name, and Disabled when it has
        /// none. Active passes when no active incident of the agent belongs to a rule with that
        /// name. Other comparators and a null Value fail; AgentValue stays null.
        /// </summary>
        private ConformityResultValue CalculateConformityForIncidentProperty(ConformityPropertyPoco property, AgentPoco agent, DaoTransaction transaction)
        {
            bool result = false;

            var daoMonitoringRule = _daoFactory.CreateDaoMonitoringRule(transaction);
            var daoIncidentManagement = _daoFactory.CreateDaoIncidentManagement(transaction);
            var conformityResult = new ConformityResultValue {Result = false};

            if (property.Value != null)
            {
                string propertyValue = property.Value.Trim().ToLower();
                switch (property.Comparator)
                {
                    case ConformityOperatorType.Enabled:
                        result = daoMonitoringRule.GetAllNormalRuleFromAgent(agent).FirstOrDefault(x => x.Name != null && x.Name.Trim().ToLower() == propertyValue) != null;
                        break;
                    case ConformityOperatorType.Disabled:
                        result = daoMonitoringRule.GetAllNormalRuleFromAgent(agent).FirstOrDefault(x => x.Name != null && x.Name.Trim().ToLower() == propertyValue) == null;
                        break;
                    case ConformityOperatorType.Active:
                        result = daoIncidentManagement.GetAllActiveForAgent(agent).FirstOrDefault(x => x.MonitoringRule.Name != null && x.MonitoringRule.Name.Trim().ToLower() == propertyValue) == null;
                        break;
                }
            }

            conformityResult.Result = result;
            conformityResult.AgentValue = null;
            return conformityResult;
        }

        /// <summary>
        /// Null groups never match. Names are trimmed and lowercased on both sides, and the
        /// property value may use * wildcards.
        /// </summary>
        private bool CompareAgentGroupWithConformityProperty(GroupManual group, string value)
        {
            return group != null && CompareLikeString(group.Name.Trim().ToLower(), value.Trim().ToLower());
        }

        /// <summary>
        /// Passes when the configured name matches the agent's own group or any of its seven level
        /// groups, checked in order until one matches; Different inverts the outcome. Example:
        /// Different with a null Value gives false, then true. AgentValue shows only the agent's
        /// own group name.
        /// </summary>
        private ConformityResultValue CalculateConformityForGroupProperty(ConformityPropertyPoco property, AgentPoco agent)
        {
            var result = new ConformityResultValue { Result = false };
            bool propertyResult = agent != null && property.Value != null && (CompareAgentGroupWithConformityProperty(agent.Group, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel1, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel2, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel3, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel4, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel5, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel6, property.Value) ||
                                                                              CompareAgentGroupWithConformityProperty(agent.GroupLevel7, property.Value));
            if (property.Comparator == ConformityOperatorType.Different)
                propertyResult = !propertyResult;
            result.Result = propertyResult;
            result.AgentValue = agent.Group?.Name;

            return result;
        }

        /// <summary>
        /// Compares a value that may be a list of agent values; non-list values, null included, are
        /// compared directly. A non-empty list is first reduced to distinct values. Activation and
        /// NoActivation need every value to pass, Both needs one pass, and AllItems acts like Both
        /// under Equal and like the all-pass rule under Different or NotEqual. An empty list is
        /// compared as a blank value for Both and AllItems. Any other case returns null, which
        /// CalculateConformityPropertyResult resolves by comparator.
        /// </summary>
        private ConformityResultValue CompareAgentValueWithConformityValue(object agentValue, ConformityPropertyPoco property)
        {
            ConformityResultValue conformityResult = null;
            if (agentValue != null && agentValue is List<object>)
            {
                var agentValues = agentValue as List<object>;
                if (agentValues.Count != 0)
                {
                    // Distinct uses each value's Equals, so repeated items, such as the same
                    // version on two entries, are checked once.
                    agentValues = agentValues.Distinct().ToList();

                    switch (property.ValueType)
                    {
                        case ConformityValueType.Activation:
                        case ConformityValueType.NoActivation:
                            foreach (var value in agentValues)
                            {
                                conformityResult = CheckValueHasCorrectTypeAndCompare(value, property);
                                if (conformityResult.Result == false)
                                    return conformityResult;
                            }
                            // After a full loop without failure, the last passing result is
                            // returned, carrying the last value as AgentValue.
                            break;
                        case ConformityValueType.Both:
                            foreach (var value in agentValues)
                            {
                                conformityResult = CheckValueHasCorrectTypeAndCompare(value, property);
                                if (conformityResult.Result)
                                    return conformityResult;
                            }
                            // If no value passes, the last failing result is returned.
                            break;
                        case ConformityValueType.AllItems:
                            // Under comparators other than those listed, conformityResult stays
                            // null and the method returns null.
                            switch (property.Comparator)
                            {
                                case ConformityOperatorType.Equal:
                                    foreach (var value in agentValues)
                                    {
                                        conformityResult = CheckValueHasCorrectTypeAndCompare(value, property);
                                        if (conformityResult.Result)
                                            return conformityResult;
                                    }
                                    break;

                                case ConformityOperatorType.Different:
                                case ConformityOperatorType.NotEqual:
                                    foreach (var value in agentValues)
                                    {
                                        conformityResult = CheckValueHasCorrectTypeAndCompare(value, property);
                                        if (conformityResult.Result == false)
                                            return conformityResult;
                                    }
                                    break;
                            }
                            break;
                    }
                }
                else if (property.ValueType == ConformityValueType.Both ||
                         property.ValueType == ConformityValueType.AllItems)
                    return CheckValueHasCorrectTypeAndCompare(null, property);
            }
            else
                return CheckValueHasCorrectTypeAndCompare(agentValue, property);
            return conformityResult;
        }

        /// <summary>
        /// Resolves a dotted path on the agent to a list of values, one per item of the collection
        /// reached before the last segment; options after the first ; are dropped from Type. Each
        /// earlier segment is read by reflection from the agent or from the previous value. A
        /// segment matching no property is skipped, and a null value ends the walk with null. For
        /// the last segment, each item's property of that name is read, giving null for items that
        /// lack it. A non-enumerable end value gives null.
        /// </summary>
        private static object[] GetAgentValuesFromProperty(ConformityPropertyPoco property, AgentPoco agent)
        {
            object[] result = null;
            // used to extract value from option (ex: AgentEnrolled.Software.InstalledPrograms.Group;!/;!=)
            string type = property.Type.Contains(PropertySeparator) ? property.Type.Split(new string[] {PropertySeparator}, StringSplitOptions.RemoveEmptyEntries)[0] : property.Type;
            string[] firstPropertyElements = type.Split(new string[] {"."}, StringSplitOptions.RemoveEmptyEntries);
            object propertyValue = null;
            int index = 0;
            foreach (var element in firstPropertyElements)
            {
                if (index == firstPropertyElements.Length - 1)
                {
                    // last item : the property can be a list or an item
                    var enumerable = propertyValue as IEnumerable;
                    if (enumerable != null)
                    {
                        // Enumeration : the return value must be a list of values
                        object[] tmpArray = enumerable.OfType<object>().ToArray();
                        result = new object[tmpArray.Length];
                        for (int i = 0; i < tmpArray.Length; i++)
                        {
                            object tmp = tmpArray[i];
                            PropertyInfo propertyInfo = tmp?.GetType().GetProperty(element);
                            result[i] = propertyInfo?.GetValue(tmp);
                        }
                    }
                }
                else
                {
                    PropertyInfo info = propertyValue == null ? agent.GetType().GetProperty(element) : propertyValue.GetType().GetProperty(element);
                    if (info != null)
                    {
                        propertyValue = (propertyValue == null) ? info.GetValue(agent, null) : info.GetValue(propertyValue, null);
                        if (propertyValue == null) //fail quietly if not found
                            break;
                    }

                    ++index;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts the non-null values at the end of the path; a path that yields no list counts as
        /// 0. Example: three items, one lacking the property, give 2.
        /// </summary>
        private static object GetAgentValueFromPropertyCount(ConformityPropertyPoco property, AgentPoco agent)
        {
            var currentProperty = GetAgentValuesFromProperty(property, agent);

            return currentProperty?.Count(x => x != null) ?? 0;
        }

        /// <summary>
        /// Sums the values that IsNumeric accepts, converted with Convert.ToDecimal, and gives 0
        /// when there is no list. Values 2, x and 3.5 sum to 5.5.
        /// </summary>
        private static object GetAgentValueFromPropertySum(ConformityPropertyPoco property, AgentPoco agent)
        {
            var currentProperty = GetAgentValuesFromProperty(property, agent);

            return currentProperty?.Where(x => x.IsNumeric()).Sum(Convert.ToDecimal) ?? Decimal.Zero;
        }

        /// <summary>
        /// Walks every segment of Type, the last included, as properties; separators are removed
        /// rather than split on. The value is returned only when the walk visited every segment. A
        /// null midway therefore gives null, while a segment with no matching property is skipped
        /// and the walk continues from the previous value.
        /// </summary>
        private object GetAgentValueFromFieldType(ConformityPropertyPoco property, AgentPoco agent)
        {
            string[] firstPropertyElements = property.Type.Replace(PropertySeparator, "").Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            object propertyValue = null;
            int index = 0;
            foreach (var element in firstPropertyElements)
            {
                PropertyInfo info = propertyValue == null ? agent.GetType().GetProperty(element) : propertyValue.GetType().GetProperty(element);
                if (info != null)
                {
                    propertyValue = (propertyValue == null) ? info.GetValue(agent, null) : info.GetValue(propertyValue, null);
                    if (propertyValue == null) //fail quietly if not found
                        break;
                }
                ++index;
            }

            return index != firstPropertyElements.Length ? null : propertyValue;
        }

        /// <summary>
        /// Checks an agent date, time dropped, against the property value. Between needs two
        /// ;-separated bounds, each read as an invariant date or else as a ConformityDatePeriod
        /// name, which becomes a date relative to today; Between without a separator fails. Other
        /// comparators take a single invariant date only, with DateTime.MinValue as an unused end
        /// bound.
        /// </summary>
        private bool CheckDateIsCorrect(DateTime agentValue, ConformityPropertyPoco property)
        {
            object value;
            bool isCorrect = true;

            if (property.Comparator == ConformityOperatorType.Between && property.Value.Contains(PropertySeparator))
            {
                object valueEnd;
                // Example: SevenDaysAgo;Today passes any agent date from a week ago up to today.
                string[] splitDates = property.Value.Split(new string[] { PropertySeparator }, StringSplitOptions.RemoveEmptyEntries);

                isCorrect &= ManagerCommon.TryCast(typeof(DateTime), splitDates[0], out value, System.Globalization.CultureInfo.InvariantCulture);
                if (!isCorrect)
                {
                    isCorrect = Enum.TryParse(splitDates[0], out ConformityDatePeriod valueTmp);
                    value = valueTmp;
                }

                isCorrect &= ManagerCommon.TryCast(typeof(DateTime), splitDates[1], out valueEnd, System.Globalization.CultureInfo.InvariantCulture);
                if (!isCorrect)
                {
                    isCorrect = Enum.TryParse(splitDates[1], out ConformityDatePeriod valueEndTmp);
                    valueEnd = valueEndTmp;
                }

                if (isCorrect && value != null)
                    isCorrect = CompareDateTimeValues(agentValue.Date, value, valueEnd, property);
            }
            else if (property.Comparator != ConformityOperatorType.Between)
            {
                isCorrect &= ManagerCommon.TryCast(typeof(DateTime), property.Value, out value, System.Globalization.CultureInfo.InvariantCulture);
                if (isCorrect && value != null)
                    isCorrect = CompareDateTimeValues(agentValue.Date, value, DateTime.MinValue, property);
            }
            else
                isCorrect = false;

            return isCorrect;
        }

        /// <summary>
        /// Compares an agent size, read as a plain decimal and taken as bytes, with a property
        /// value in the property's unit; a comma in the property value is read as the decimal mark.
        /// Interval checks both inclusive bounds by switching the property's comparator to
        /// GreatherOrEqualThan, then LesserOrEqualThan, then back to Interval. Example: 6442450944
        /// bytes against a GB interval of 4;8 scales to 6 GB, so it passes.
        /// </summary>
        private bool CheckSizeValueIsCorrect(string agentValue, ConformityPropertyPoco property)
        {
            object value, agentValueCast;
            bool isCorrect = ManagerCommon.TryCast(typeof(decimal), agentValue, out agentValueCast, System.Globalization.CultureInfo.InvariantCulture);
            //A comma used as decimal mark is turned into a dot for the invariant culture parse
            string value2 = property.Value.Replace(",", ".");

            if (property.Comparator == ConformityOperatorType.Interval)
            {
                object valueEnd;
                string[] splitValues = value2.Split(new string[] { PropertySeparator }, StringSplitOptions.RemoveEmptyEntries);

                // Both bounds must parse for the interval to pass; a value with no second part
                // makes splitValues[1] throw.
                isCorrect &= ManagerCommon.TryCast(typeof(decimal), splitValues[0], out value, System.Globalization.CultureInfo.InvariantCulture);
                isCorrect &= ManagerCommon.TryCast(typeof(decimal), splitValues[1], out valueEnd, System.Globalization.CultureInfo.InvariantCulture);

                if (isCorrect && value != null)
                {
                    property.Comparator = ConformityOperatorType.GreatherOrEqualThan;

                    isCorrect = CompareSizeValues((decimal)agentValueCast, (decimal)value, property);

                    property.Comparator = ConformityOperatorType.LesserOrEqualThan;

                    isCorrect &= CompareSizeValues((decimal)agentValueCast, (decimal)valueEnd, property);

                    property.Comparator = ConformityOperatorType.Interval;
                }
            }
            else
            {
                isCorrect &= ManagerCommon.TryCast(typeof(decimal), value2, out value, System.Globalization.CultureInfo.InvariantCulture);
                if (isCorrect)
                    isCorrect = CompareSizeValues((decimal)agentValueCast, (decimal)value, property);
            }

            return isCorrect;
        }

        /// <summary>
        /// Compares text trimmed and lowercased on both sides, with null read as empty; Equal uses
        /// * wildcards and Different negates it. Under any other comparator the result is whether
        /// both values could be cast to string.
        /// </summary>
        private bool CheckStringValueIsCorrect(string agentValue, ConformityPropertyPoco property)
        {
            object value, agentValueString;
            bool isCorrect = ManagerCommon.TryCast(typeof(string), property.Value, out value, System.Globalization.CultureInfo.InvariantCulture);
            isCorrect &= ManagerCommon.TryCast(typeof(string), agentValue, out agentValueString, System.Globalization.CultureInfo.InvariantCulture);

            string agentValueString_str = (string)agentValueString;
            agentValueString_str = (agentValueString_str == null) ? string.Empty : agentValueString_str;
            agentValueString_str = agentValueString_str.Trim().ToLower();
            string value_str = (string)value;
            value_str = (value_str == null) ? string.Empty : value_str;
            value_str = value_str.Trim().ToLower();

            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    isCorrect = CompareLikeString(agentValueString_str, value_str);
                    break;
                case ConformityOperatorType.Different:
                    isCorrect = !CompareLikeString(agentValueString_str, value_str);
                    break;
            }

            return isCorrect;
        }

        /// <summary>
        /// Reads both sides as booleans with the invariant culture; if either fails, the result is
        /// false. Equal and Different compare the two, and any other comparator returns true once
        /// both parse.
        /// </summary>
        private bool CheckBooleanValueIsCorrect(string agentValue, ConformityPropertyPoco property)
        {
            object value, agentValueBool;

            bool isCorrect = ManagerCommon.TryCast(typeof(bool), property.Value, out value, System.Globalization.CultureInfo.InvariantCulture);
            isCorrect &= ManagerCommon.TryCast(typeof(bool), agentValue, out agentValueBool, System.Globalization.CultureInfo.InvariantCulture);

            if (isCorrect)
            {
                switch (property.Comparator)
                {
                    case ConformityOperatorType.Equal:
                        isCorrect = (bool)value == (bool)agentValueBool;
                        break;
                    case ConformityOperatorType.Different:
                        isCorrect = (bool)value != (bool)agentValueBool;
                        break;
                }
            }

            return isCorrect;
        }

        /// <summary>
        /// Compares numbers as decimals; a blank agent value, a missing property or an unparsable
        /// value fails. Interval with a ; goes to CheckIntegerIsBetween. Interval without one falls
        /// through to CompareIntegerValues, which has no Interval case and so returns false.
        /// </summary>
        private bool CheckIntegerValueIsCorrect(string agentValue, ConformityPropertyPoco property)
        {
            if (string.IsNullOrWhiteSpace(agentValue) || property == null || property.Value == null)
                return false;

            // agentValue cast
            object agentValueRaw;
            decimal agentValueCast;
            if (ManagerCommon.TryCast(typeof(decimal), agentValue, out agentValueRaw, System.Globalization.CultureInfo.InvariantCulture) && agentValueRaw is decimal)
                agentValueCast = (decimal)agentValueRaw;
            else
                return false;

            // check "between some values"
            if (property.Comparator == ConformityOperatorType.Interval && property.Value.Contains(PropertySeparator))
                return CheckIntegerIsBetween(agentValueCast, property);

            /* value is cast outside of "between" because:
             *   - it would have to be casted twice in the case of a double comparison
             *   - the result of the cast is not used if it's a "between" */
            object valueRaw;
            decimal value;
            if (ManagerCommon.TryCast(typeof(decimal), property.Value, out valueRaw, System.Globalization.CultureInfo.InvariantCulture) && valueRaw is decimal)
                value = (decimal)valueRaw;
            else
                return false;

            return CompareIntegerValues(agentValueCast, value, property);
        }

        /// <summary>
        /// Accepts exactly two bounds and checks start &lt;= agent &lt;= end, so order matters: 5
        /// passes 1;10 but fails 10;1. The comparator is switched for each check and restored in
        /// the finally block, even if a comparison throws.
        /// </summary>
        private bool CheckIntegerIsBetween(decimal agentValue, ConformityPropertyPoco property)
        {
            // property.Value cast
            string[] splitValues = property.Value.Split(new string[] { PropertySeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (splitValues.Length != 2)
                return false;

            object valueStartRaw;
            decimal valueStart;
            if (ManagerCommon.TryCast(typeof(decimal), splitValues[0], out valueStartRaw, System.Globalization.CultureInfo.InvariantCulture) && valueStartRaw is decimal)
                valueStart = (decimal)valueStartRaw;
            else
                return false;

            object valueEndRaw;
            decimal valueEnd;
            if (ManagerCommon.TryCast(typeof(decimal), splitValues[1], out valueEndRaw, System.Globalization.CultureInfo.InvariantCulture) && valueEndRaw is decimal)
                valueEnd = (decimal)valueEndRaw;
            else
                return false;

            var previousOperator = property.Comparator;
            try
            {
                property.Comparator = ConformityOperatorType.GreatherOrEqualThan;
                bool isCorrect = CompareIntegerValues(agentValue, valueStart, property);

                property.Comparator = ConformityOperatorType.LesserOrEqualThan;
                isCorrect &= CompareIntegerValues(agentValue, valueEnd, property);

                return isCorrect;
            }
            finally
            {
                property.Comparator = previousOperator;
            }
        }

        /// <summary>
        /// Compares agent and property values as Version objects; an agent value that does not
        /// parse fails. Interval with a ; accepts the bounds in either order, so 2.5 passes both
        /// 2.0;3.0 and 3.0;2.0. Otherwise a single version is parsed and compared with the
        /// property's comparator.
        /// </summary>
        private bool CheckVersionsValueIsCorrect(string agentValue, ConformityPropertyPoco property)
        {
            object value, agentValueVersion;
            bool isCorrect = ManagerCommon.TryCast(typeof(Version), agentValue, out agentValueVersion, System.Globalization.CultureInfo.InvariantCulture) && (agentValueVersion != null);

            if (isCorrect && property.Comparator == ConformityOperatorType.Interval && property.Value.Contains(PropertySeparator))
            {
                object valueEnd;
                string[] splitValues = property.Value.Split(new string[] { PropertySeparator }, StringSplitOptions.RemoveEmptyEntries);

                isCorrect &= ManagerCommon.TryCast(typeof(Version), splitValues[0], out value, System.Globalization.CultureInfo.InvariantCulture);
                isCorrect &= ManagerCommon.TryCast(typeof(Version), splitValues[1], out valueEnd, System.Globalization.CultureInfo.InvariantCulture);

                if (isCorrect && value != null)
                    isCorrect = CompareVersionValues((Version)agentValueVersion, (Version)value, property, (Version)valueEnd);
            }
            else if (isCorrect)
            {
                isCorrect = ManagerCommon.TryCast(typeof(Version), property.Value, out value, System.Globalization.CultureInfo.InvariantCulture) && agentValueVersion != null;
                if (isCorrect)
                    isCorrect = CompareVersionValues((Version)agentValueVersion, (Version)value, property);
            }

            return isCorrect;
        }

        /// <summary>
        /// Common comparison entry point. The agent value is turned into text, with null giving
        /// empty, and blank cases are settled first: Equal passes when both sides are blank,
        /// Different when exactly one side is. Otherwise the unit type picks a typed check, and
        /// AgentValue holds the text shown for the agent. An unlisted unit type, or Day with a
        /// value that is not a DateTime, fails with AgentValue null.
        /// </summary>
        private ConformityResultValue CheckValueHasCorrectTypeAndCompare(object agentValue, ConformityPropertyPoco property)
        {
            string agentValue_str = agentValue != null ? agentValue.ToString() : string.Empty;
            // optimize custom tags
            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    if (string.IsNullOrEmpty(agentValue_str) && string.IsNullOrEmpty(property.Value))
                        return new ConformityResultValue { Result = true };
                    break;
                case ConformityOperatorType.Different:
                    if (!string.IsNullOrEmpty(agentValue_str) && string.IsNullOrEmpty(property.Value))
                        return new ConformityResultValue { Result = true };
                    if (string.IsNullOrEmpty(agentValue_str) && !string.IsNullOrEmpty(property.Value))
                        return new ConformityResultValue { Result = true };
                    break;
            }

            // check the type of value
            var resultValue = new ConformityResultValue { Result = false, AgentValue = null };
            switch (property.UnitType)
            {
                case ConformityUnitType.Day:
                    // Only a real DateTime is accepted here; a date held as a string fails, so
                    // custom field values are parsed to DateTime before they reach this point.
                    if (agentValue is DateTime)
                    {
                        var agentValueDate = (DateTime)agentValue;
                        resultValue.Result = CheckDateIsCorrect(agentValueDate, property);
                        // ToShortDateString uses the current culture's format.
                        resultValue.AgentValue = agentValueDate.ToShortDateString();
                    }
                    break;
                case ConformityUnitType.B:
                case ConformityUnitType.KB:
                case ConformityUnitType.MB:
                case ConformityUnitType.GB:
                case ConformityUnitType.TB:
                    resultValue.Result = CheckSizeValueIsCorrect(agentValue_str, property);
                    resultValue.AgentValue = agentValue_str;
                    break;
                case ConformityUnitType.Str:
                    resultValue.Result = CheckStringValueIsCorrect(agentValue_str, property);
                    resultValue.AgentValue = agentValue_str;
                    break;
                case ConformityUnitType.Nbr:
                case ConformityUnitType.MegaHertz:
                case ConformityUnitType.Months:
                case ConformityUnitType.Years:
                    resultValue.Result = CheckIntegerValueIsCorrect(agentValue_str, property);
                    resultValue.AgentValue = agentValue_str;
                    break;
                case ConformityUnitType.Bool:
                    resultValue.Result = CheckBooleanValueIsCorrect(agentValue_str, property);
                    resultValue.AgentValue = agentValue_str;
                    break;
                case ConformityUnitType.Version:
                    resultValue.Result = CheckVersionsValueIsCorrect(agentValue_str, property);
                    resultValue.AgentValue = agentValue_str;
                    break;
            }
            return resultValue;
        }

        /// <summary>
        /// Plain decimal comparison. Interval and any other unlisted comparator give false, so
        /// interval checks must go through CheckIntegerIsBetween.
        /// </summary>
        private bool CompareIntegerValues(decimal castedAgentValue, decimal castedValue, ConformityPropertyPoco property)
        {
            bool result = false;

            decimal agentValue = castedAgentValue;
            decimal value = castedValue;
            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    result = agentValue == value;
                    break;
                case ConformityOperatorType.LesserOrEqualThan:
                    result = agentValue <= value;
                    break;
                case ConformityOperatorType.GreatherOrEqualThan:
                    result = agentValue >= value;
                    break;
                case ConformityOperatorType.Lesser:
                    result = agentValue < value;
                    break;
                case ConformityOperatorType.Greather:
                    result = agentValue > value;
                    break;
                case ConformityOperatorType.Different:
                    result = agentValue != value;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Compares with Version.CompareTo. The end bound is used only by Interval, which passes
        /// when the agent lies between the two bounds in either order, both inclusive.
        /// </summary>
        private bool CompareVersionValues(Version castedAgentValue, Version castedValue, ConformityPropertyPoco property, Version castedValueEnd = null)
        {
            bool result = false;
            int castedAgentValueCompare = castedAgentValue.CompareTo(castedValue);
            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    result = castedAgentValueCompare == 0;
                    break;
                case ConformityOperatorType.LesserOrEqualThan:
                    result = castedAgentValueCompare <= 0;
                    break;
                case ConformityOperatorType.GreatherOrEqualThan:
                    result = castedAgentValueCompare >= 0;
                    break;
                case ConformityOperatorType.Lesser:
                    result = castedAgentValueCompare < 0;
                    break;
                case ConformityOperatorType.Greather:
                    result = castedAgentValueCompare > 0;
                    break;
                case ConformityOperatorType.Different:
                    result = castedAgentValueCompare != 0;
                    break;
                case ConformityOperatorType.Interval:
                    int castedAgentValueCompareEnd = castedAgentValue.CompareTo(castedValueEnd);
                    result = (castedAgentValueCompare > -1 && castedAgentValueCompareEnd <= 0) || (castedAgentValueCompareEnd > -1 && castedAgentValueCompare <= 0);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Scales the byte count up one unit at a time, dividing by 1024 and rounding to two
        /// decimals at each step, until it reaches the property's unit. The unit enum must list B,
        /// KB, MB, GB and TB in consecutive ascending order. Example: 1610612736 bytes against GB
        /// gives 1572864 KB, 1536 MB, then 1.5 GB. A zero or negative size never leaves B, so
        /// against a larger unit it counts as smaller: Lesser and LesserOrEqualThan pass, Equal
        /// fails.
        /// </summary>
        private bool CompareSizeValues(decimal castedAgentValue, decimal castedValue, ConformityPropertyPoco property)
        {
            bool result = false;
            decimal agentValue = castedAgentValue;
            int agentValueUnitType = (int)ConformityUnitType.B;
            while ((agentValue / 1024) > decimal.Zero && agentValueUnitType < (int)property.UnitType)
            {
                // Math.Round on a decimal rounds halves to even, and rounding at every step can
                // shift values slightly; for example, 1500 bytes gives 1.46 KB.
                agentValue = Math.Round((new decimal(100) * agentValue / 1024)) / (new decimal(100));
                agentValueUnitType++;
            }

            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    result = agentValueUnitType == (int)property.UnitType && agentValue == castedValue;
                    break;
                case ConformityOperatorType.Lesser:
                    // For a positive size the loop always ends at the property's unit, so the unit
                    // tests reduce to comparing the scaled values; the second test removes the
                    // equal case from Lesser.
                    result = agentValueUnitType < (int)property.UnitType || agentValue < castedValue;
                    result &= agentValueUnitType != (int)property.UnitType || agentValue != castedValue;
                    break;
                case ConformityOperatorType.LesserOrEqualThan:
                    result = agentValueUnitType < (int)property.UnitType || agentValue <= castedValue;
                    break;
                case ConformityOperatorType.Greather:
                    result = agentValueUnitType > (int)property.UnitType || agentValue > castedValue;
                    result &= agentValueUnitType != (int)property.UnitType || agentValue != castedValue;
                    break;
                case ConformityOperatorType.GreatherOrEqualThan:
                    result = agentValueUnitType > (int)property.UnitType || agentValue >= castedValue;
                    break;
                case ConformityOperatorType.Different:
                    result = agentValueUnitType != (int)property.UnitType || agentValue != castedValue;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Comparaison of agent date and castedValue depending on conformity operator
        /// </summary>
        /// <param name="castedAgentValue">Agent value to compare</param>
        /// <param name="castedValue">Conformity value or conformity value start to compare</param>
        /// <param name="castedValueEnd">Conformity value end to compare in the case of between dates (can be null)</param>
        /// <param name="property">Conformity Property containing the conformity operator</param>
        /// <returns>true if the comparison return true, false otherwise</returns>
        private bool CompareDateTimeValues(DateTime castedAgentValue, object castedValue, object castedValueEnd, ConformityPropertyPoco property)
        {
            bool result = false;
            // A period enum becomes a date relative to today. For calls other than Between, the
            // end bound is DateTime.MinValue and goes unused.
            DateTime value = castedValue is DateTime ? ((DateTime)castedValue).Date : GetDateFromDateEnumeration((ConformityDatePeriod)castedValue);
            DateTime valueEnd = castedValueEnd is DateTime ? ((DateTime)castedValueEnd).Date : GetDateFromDateEnumeration((ConformityDatePeriod)castedValueEnd);
            int compareToResult = castedAgentValue.CompareTo(value);
            int compareToResultEnd = castedAgentValue.CompareTo(valueEnd);
            switch (property.Comparator)
            {
                case ConformityOperatorType.Equal:
                    result = compareToResult == 0;
                    break;
                case ConformityOperatorType.LesserOrEqualThan:
                    result = compareToResult < 1;
                    break;
                case ConformityOperatorType.GreatherOrEqualThan:
                    result = compareToResult > -1;
                    break;
                case ConformityOperatorType.Different:
                    result = compareToResult != 0;
                    break;
                case ConformityOperatorType.Lesser:
                    // Lesser and Greather exclude equality, so they act as strict < and >.
                    result = compareToResult < 1 && compareToResult != 0;
                    break;
                case ConformityOperatorType.Greather:
                    result = compareToResult > -1 && compareToResult != 0;
                    break;
                case ConformityOperatorType.Between:
                    // Between passes inside the two bounds in either order, both inclusive.
                    // Example: an agent date three days ago passes SevenDaysAgo;Today and
                    // Today;SevenDaysAgo alike.
                    result = compareToResult > -1 && compareToResultEnd < 1;
                    result = result || (compareToResultEnd > -1 && compareToResult < 1);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Get the corresponding date depending on the ConformityDateEnumeration
        /// </summary>
        /// <param name="castedValue">ConformityDateEnumeration corresponding to the date</param>
        /// <returns>Corresponding date</returns>
        private DateTime GetDateFromDateEnumeration(ConformityDatePeriod castedValue)
        {
            // An unlisted period gives DateTime.MinValue, which any real agent date is later than.
            var result = DateTime.MinValue;
            switch (castedValue)
            {
                case ConformityDatePeriod.Today:
                    result = DateTime.Today;
                    break;
                case ConformityDatePeriod.Yesterday:
                    result = DateTime.Today.AddDays(-1);
                    break;
                case ConformityDatePeriod.TwoDaysAgo:
                    result = DateTime.Today.AddDays(-2);
                    break;
                case ConformityDatePeriod.ThreeDaysAgo:
                    result = DateTime.Today.AddDays(-3);
                    break;
                case ConformityDatePeriod.SevenDaysAgo:
                    result = DateTime.Today.AddDays(-7);
                    break;
                case ConformityDatePeriod.FourteenDaysAgo:
                    result = DateTime.Today.AddDays(-14);
                    break;
                case ConformityDatePeriod.ThirtyDaysAgo:
                    // ThirtyDaysAgo steps back one calendar month, which is 28 to 31 days
                    // depending on the month.
                    result = DateTime.Today.AddMonths(-1);
                    break;
                case ConformityDatePeriod.OneYearAgo:
                    result = DateTime.Today.AddYears(-1);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Exact, case-sensitive equality passes first; callers lowercase both sides where case
        /// should not matter. Otherwise * in the property value is the only wildcard. The rest is
        /// escaped so characters such as . match literally, each * becomes a lazy .*?, and the
        /// whole agent value must match. Example: win* matches windows 10, and v1.0* matches v1.0.3
        /// but not v1x0.
        /// </summary>
        private bool CompareLikeString(string agentValueString, string propertyValueString)
        {
            if (agentValueString == propertyValueString)
                return true;

            if (!propertyValueString.Contains('*'))
                return false;

            string regex = Regex.Escape(propertyValueString).Replace("\\*", ".*?");
            return agentValueString.IsMatchingRegex("^" + regex + "$");
        }

        /// <summary>
        /// Resolves the dotted path of Type to the collection reached before the last segment. That
        /// segment, which may carry ;-separated options, is passed to
        /// GetAllValuesToCheckFromItemList. The walking rules match GetAgentValuesFromProperty:
        /// missing properties are skipped, a null value stops with null, and a non-enumerable end
        /// value gives null.
        /// </summary>
        private object GetAgentValueFromProperty(ConformityPropertyPoco property, AgentPoco agent)
        {
            object result = null;
            string[] firstPropertyElements = property.Type.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            object propertyValue = null;
            int index = 0;
            foreach (var element in firstPropertyElements)
            {
                if (index == firstPropertyElements.Length - 1)
                {
                    var enumerable = propertyValue as IEnumerable;
                    result = enumerable != null ? GetAllValuesToCheckFromItemList(property, enumerable, element) : null;
                }
                else
                {
                    PropertyInfo info = propertyValue == null ? agent.GetType().GetProperty(element) : propertyValue.GetType().GetProperty(element);
                    if (info != null)
                    {
                        propertyValue = (propertyValue == null) ? info.GetValue(agent, null) : info.GetValue(propertyValue, null);
                        if (propertyValue == null) //fail quietly if not found
                            break;
                    }
                    ++index;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects from each item the value of the property named by the first ;-part of the
        /// segment. For NoActivation with a second part, an item is kept only when that filter
        /// property, null read as empty, matches property.Property with * wildcards after trimming
        /// and lowercasing. Example: segment Version;Name with Property chrome* collects versions
        /// of items whose Name starts with chrome. Missing filter property means unfiltered; items
        /// without the value property are skipped.
        /// </summary>
        private object GetAllValuesToCheckFromItemList(ConformityPropertyPoco property, IEnumerable list, string type)
        {
            var agentValues = new List<object>();

            string[] splitValues = type.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var value in list)
            {
                var propertyToFilter = property.ValueType == ConformityValueType.NoActivation && splitValues.Length == 2 ? value.GetType().GetProperty(splitValues[1]) : null;
                var propertyInfo = value.GetType().GetProperty(splitValues[0]);
                if (property.ValueType == ConformityValueType.NoActivation && propertyInfo != null && propertyToFilter != null)
                {
                    var valueToIncludeObject = propertyToFilter.GetValue(value, null);
                    if (valueToIncludeObject == null)
                        valueToIncludeObject = string.Empty;

                    if (CompareLikeString(valueToIncludeObject.ToString().Trim().ToLower(), property.Property.Trim().ToLower()))
                        agentValues.Add(propertyInfo.GetValue(value, null));
                }
                else if (propertyInfo != null)
                {
                    agentValues.Add(propertyInfo.GetValue(value, null));
                }
            }

            return agentValues;
        }

        /// <summary>
        /// Public entry for scope changes. It removes cached and stored results of agentsToRemove
        /// for the old templates, then creates and computes results of agentsToAdd for the new
        /// templates. All of this runs on one new background thread, so the caller returns at once.
        /// Inputs are copied first, so the caller's later changes do not reach the thread. Null
        /// template lists become empty, which skips that step, and an agent in both lists is
        /// removed, then rebuilt.
        /// </summary>
        public void CleanAgentsConformityStateAndLaunchCalculation(string info, IList<int> agentsToAdd, IList<int> agentsToRemove, IList<int> templatesOldGroup, IList<int> templatesNewGroup,
            IList<ConformityPropertyType> propertyTypes = null)
        {
            var _agentsToAdd = agentsToAdd != null ? agentsToAdd.ToList() : null;
            var _agentsToRemove = agentsToRemove != null ? agentsToRemove.ToList() : null;
            var _templatesOldGroup = templatesOldGroup != null ? templatesOldGroup.ToList() : null;
            if (_templatesOldGroup == null)
                _templatesOldGroup = new List<int>();
            var _templatesNewGroup = templatesNewGroup != null ? templatesNewGroup.ToList() : null;
            if (_templatesNewGroup == null)
                _templatesNewGroup = new List<int>();
            var _propertyTypes = propertyTypes != null ? propertyTypes.ToList() : null;
            ThreadManager.CreateThread(() =>
            {
                if (_agentsToRemove != null && _agentsToRemove.Count > 0 && _templatesOldGroup.Count > 0)
                    RemoveConformityForAgents(_agentsToRemove, _templatesOldGroup);

                if (_agentsToAdd != null && _agentsToAdd.Count > 0 && _templatesNewGroup.Count > 0)
                {
                    _logger.Debug($"Process compliance for {_agentsToAdd.Count} devices on {_templatesNewGroup.Count} templates");
                    var stopwatch = Stopwatch.StartNew();

                    InitializeConformityForAgents(_agentsToAdd, _templatesNewGroup);
                    // InitializeConformityForAgents releases its group-update slot before this
                    // call takes one, so the non-re-entrant semaphore is never held twice by this
                    // thread.
                    LaunchCalculationThreadsForAllAgents(_agentsToAdd, _templatesNewGroup, _propertyTypes);

                    stopwatch.Stop();
                    _logger.Debug($"Processing compliance for {_agentsToAdd.Count} devices on {_templatesNewGroup.Count} templates took {stopwatch.ElapsedMilliseconds} ms");
                }

                // Passes true only for the startup pass named Init.
                _dataManager.PrintDataSizeInLogs(info == "Init");
            }, "ComplianceComputing_" + info, true).Start(true);
        }

        /// <summary>
        /// Drops the agents' results for the templates from the cache, then deletes the matching
        /// rows, holding a group-update slot throughout. The templates stay flagged in progress for
        /// the duration. Commit, the finish flag and the slot release sit in the finally block, so
        /// they run even when an error has been logged.
        /// </summary>
        private void RemoveConformityForAgents(IList<int> agents, IList<int> templates)
        {
            if (agents == null || agents.Count == 0)
                return;

            if (templates == null || templates.Count == 0)
                return;

            poolGroupUpdate.WaitOne();

            SetConformityCalculationState(templates);
            
            var transaction = _daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin(false);
                _logger.Debug($"Remove compliance for {agents.Count} devices");
                var stopwatch = Stopwatch.StartNew();

                var results = _dataManager.GetAll(agents, templates);

                RemoveTemplateResults(results);

                var daoTemplateResult = _daoFactory.CreateDaoConformityTemplateResult(transaction);
                var currentTemplateResults = daoTemplateResult.GetAll(agents, templates);

                if (currentTemplateResults.Count > 0)
                {
                    _logger.Debug($"Remove {currentTemplateResults.Count} template results from database");
                    foreach (var value in currentTemplateResults)
                    {
                        daoTemplateResult.Delete(value);
                    }
                }

                _logger.Debug($"Removing compliance for {agents.Count} devices on {templates.Count} templates took {stopwatch.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred during the conformity remove", ex);
            }
            finally
            {
                transaction.Commit(_logger);
                transaction.CloseSession();
                SetCalculationAsFinishedForTemplate(templates);

                poolGroupUpdate.Release();
            }
        }

        /// <summary>
        /// Removes each result from the cache through the data manager, after grouping the results
        /// by agent, and logs how many removals the manager reported as done.
        /// </summary>
        private void RemoveTemplateResults(IList<TemplateResult> templateResults)
        {
            if (templateResults == null || templateResults.Count == 0)
                return;

            _logger.Debug($"Remove {templateResults.Count} template results from memory");

            var templateResultsGroupedByAgent = templateResults.GroupBy(x => x.AgentId).ToDictionary(x => x.Key, x => x.ToList());
            int removed = 0;

            foreach (var agentId in templateResultsGroupedByAgent.Keys)
            {
                removed += templateResultsGroupedByAgent[agentId].Count(x => _dataManager.Remove(x));
            }

            _logger.Debug($"{removed} template results removed from memory");
        }

        /// <summary>
        /// Creates cached results for every agent and template pair inside a read-only transaction,
        /// with the templates flagged in progress and a group-update slot held. Count with a
        /// predicate runs TryCreate for every template, so each pair is attempted. The logged count
        /// is the number of pairs for which TryCreate returned true.
        /// </summary>
        private void InitializeConformityForAgents(IList<int> agents, IList<int> templates)
        {
            if (agents == null || agents.Count == 0)
                return;

            if (templates == null || templates.Count == 0)
                return;

            poolGroupUpdate.WaitOne();

            SetConformityCalculationState(templates);
            
            var daoTransaction = _daoFactory.CreateDaoTransaction();
            try
            {
                daoTransaction.Begin(false);
                daoTransaction.IsReadOnly = true;
                var stopwatch = Stopwatch.StartNew();
                _logger.Debug($"Initialize compliance for {agents.Count} devices on {templates.Count} templates");

                int count = 0;
                foreach (var agentId in agents)
                {
                    count += templates.Count(x => _dataManager.TryCreate(daoTransaction, x, agentId));
                }

                stopwatch.Stop();
                _logger.Debug($"Compliance initialized for {agents.Count} on {templates.Count} templates took {stopwatch.ElapsedMilliseconds} ms ({count} objects created)");
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred during the conformity update", ex);
            }
            finally
            {
                daoTransaction.CloseSession();
                SetCalculationAsFinishedForTemplate(templates);

                poolGroupUpdate.Release();
            }
        }

        /// <summary>
        /// Recomputes the agents of a moved manual group. A template is selected when IsGranted
        /// reports it for the group loaded from groupParentId, or when its grants list the group
        /// loaded from groupMovedId. The agents then lose results for every template and are
        /// recalculated for the selected ones in the background. Errors are not caught here and
        /// reach the caller after the session is closed.
        /// </summary>
        public void UpdateConformityInsideOneManualGroup(string info, IList<int> agentsFromGroup, int groupMovedId, int groupParentId)
        {
            var daoTransaction = _daoFactory.CreateDaoTransaction();
            try
            {
                daoTransaction.Begin(false);
                daoTransaction.IsReadOnly = true;
                var daoConformity = _daoFactory.CreateDaoConformity(daoTransaction);
                var daoGroupManual = _daoFactory.CreateDaoGroupManual(daoTransaction);
                var groupMoved = daoGroupManual.Get(groupParentId);
                var groupToMove = daoGroupManual.Get(groupMovedId);

                // Runs only when the first agent id is positive.
                if (agentsFromGroup != null && agentsFromGroup.Count > 0 && agentsFromGroup[0] > 0)
                {
                    var templates = daoConformity.GetAll();
                    var templatesToRemove = new List<ConformityTemplatePoco>();
                    foreach (var template in templates.Where(x => x != null))
                    {
                        // The continue is taken only when neither grant test holds; a null
                        // GroupsGranted counts as not granted in both tests.
                        if ((template.GroupsGranted == null || !template.GroupsGranted.IsGranted(groupMoved)) &&
                            (template.GroupsGranted == null || groupToMove == null ||
                             !template.GroupsGranted.Any(x => x.Id == groupToMove.Id)))
                            continue;

                        templatesToRemove.Add(template);
                    }

                    if (agentsFromGroup.Count > 0)
                        CleanAgentsConformityStateAndLaunchCalculation(info, agentsFromGroup, agentsFromGroup, templates.Select(x => x.Id).ToList(), templatesToRemove.Select(x => x.Id).ToList());
                }
            }
            finally
            {
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// Percentage of in-scope results whose Result is true, rounded to two decimals; a null
        /// Result counts as a device but not as compliant. Example: 3 compliant out of 7 gives
        /// 42.86. No results gives 0, with both counts at 0.
        /// </summary>
        public double ComputeCompliance(ConformityTemplatePoco template, out int devices, out int compliantDevices, int[] scope)
        {
            IList<TemplateResult> results = _dataManager.GetResults(template, scope);

            devices = results.Count;
            compliantDevices = results.Count(x => x.Result.HasValue && x.Result.Value);

            if (devices == 0)
                return 0;

            return Math.Round((compliantDevices / (double)devices) * 100, 2);
        }

        /// <summary>
        /// Returns a new list, so the caller can change it without touching what GetResults
        /// returned.
        /// </summary>
        public IList<TemplateResult> GetComplianceResult(ConformityTemplatePoco template, int[] scope)
        {
            return _dataManager.GetResults(template, scope).ToList();
        }

        /// <summary>
        /// Only the cache is cleared; stored result rows and the in-progress flags stay as they
        /// are.
        /// </summary>
        public void DeleteConformityForAllAgents(int[] agents)
        {
            // remove caching
            _dataManager.RemoveAgents(agents);
        }

        /// <summary>
        /// Runs inside the caller's transaction, which it neither commits nor closes. It deletes
        /// the template's result rows, then the template, then its cached results. An error is
        /// logged and not rethrown, and every later step, the cache removal included, is then
        /// skipped.
        /// </summary>
        public void DeleteConformity(DaoTransaction daoTransaction, int templateId)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var daoTemplateResult = _daoFactory.CreateDaoConformityTemplateResult(daoTransaction);
                var currentTemplateResults = daoTemplateResult.GetAll(templateId);
                _logger.Debug($"{currentTemplateResults.Count} template results found in database");

                if (currentTemplateResults.Count > 0)
                {
                    foreach (var value in currentTemplateResults)
                    {
                        daoTemplateResult.Delete(value);
                    }
                }

                var daoConformity = _daoFactory.CreateDaoConformity(daoTransaction);
                var template = daoConformity.Get(templateId);
                // can be null if the transaction is executed on product solution
                if (template != null)
                    daoConformity.Delete(template);

                // remove caching
                _dataManager.RemoveTemplates(new[] { templateId });
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred during the conformity remove", ex);
            }
            finally
            {
                stopwatch.Stop();
                _logger.Debug($"Conformity results deleted from database in {stopwatch.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Deletes the stored and cached results of the templates while they are flagged in
        /// progress, ending with a finish refresh; no group-update slot is taken. An empty array
        /// still runs through: the start step only warns, and the finish step sends a refresh with
        /// no ids.
        /// </summary>
        public void RemoveTemplates(int[] templates)
        {
            SetConformityCalculationState(templates);

            var transaction = _daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin(false);
                var stopwatch = Stopwatch.StartNew();
                var daoTemplateResult = _daoFactory.CreateDaoConformityTemplateResult(transaction);
                var currentTemplateResults = daoTemplateResult.GetAll(templates);

                if (currentTemplateResults.Count > 0)
                {
                    _logger.Debug($"Remove {currentTemplateResults.Count} template results from database");
                    foreach (var value in currentTemplateResults)
                    {
                        daoTemplateResult.Delete(value);
                    }
                }

                // remove caching
                _dataManager.RemoveTemplates(templates);

                _logger.Debug($"Removing compliance on {templates.Length} templates took {stopwatch.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred during the conformity remove", ex);
            }
            finally
            {
                transaction.Commit(_logger);
                transaction.CloseSession();
                SetCalculationAsFinishedForTemplate(templates);
            }
        }

        /// <summary>
        /// Outcome of one property check: Result is pass or fail, and AgentValue is the text shown
        /// for the agent, null when the check has none to show.
        /// </summary>
        public class ConformityResultValue
        {
            public bool Result { get; set; }

            public string AgentValue { get; set; }
        }
    }
}
