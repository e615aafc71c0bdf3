/*
 * Builds and runs reporting queries from stored request definitions and returns their rows as
 * client-ready responses. Callers either load a stored RequestPoco (directly, by name, or by
 * merging a layout request with a filter request) or build a request-listing query through
 * GetRequests. PopulateRequest can then add group, property, filter and ordering criteria to that
 * request. GetDatas adds agent-related criteria, evaluates the projections and runs the query on
 * the caller's transaction. Extract and Dictionarize then turn each result row into a RequestModel
 * or a nested dictionary keyed by projection field. GetDatas changes the RequestPoco it is given,
 * so callers should pass one they can let go of.
 */
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Adapter.WebService;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.WebService;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.PluginsEngine;
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Miletia.ReportingEngine.Old
{
    /// <summary>
    /// Stateless helpers: every method takes its DAO factory and transaction from the caller or
    /// creates its own, and nothing is kept between calls.
    /// </summary>
    public static class Reporting
    {
        /// <summary>Retrieves the type of the entity from the string. Handles plugins and basic enum/string transfer</summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="entity">The entity.</param>
        /// <returns>the associated type with the give entity</returns>
        public static Type GetEntityType(DaoFactory daoFactory, DaoTransaction daoTransaction, string entity)
        {
            // Stays null for a null or empty entity string, for a plugin that is not found, and
            // for a plugin without an IPluginDao extension.
            Type type = null;
            if (!string.IsNullOrEmpty(entity))
            {
                // The entity string has the form "Name" or "Name/Segment", for example
                // "Plugin/Inventory", split on '/' with each part trimmed; only the first two
                // segments are ever read.
                string[] split = entity.Split('/').Select(x => x.Trim()).ToArray();
                entity = split.Length > 0 ? split[0] : string.Empty;
                // Enum.Parse throws if the first segment is not a RequestEntity name, so unknown
                // entities raise an exception rather than returning null.
                var re = (RequestEntity) Enum.Parse(typeof (RequestEntity), entity);
                if (re == RequestEntity.Plugin)
                {
                    // For plugin entities the second segment is the key passed to the plugin DAO,
                    // and the plugin's own IPluginDao supplies the root type.
                    PluginPoco plugin = daoFactory.CreateDaoPlugin(daoTransaction).Get(split[1]);
                    if (plugin != null)
                    {
                        IPluginDao dao = PluginsManager.Instance.GetPluginExtension<IPluginDao>(plugin.PluginIdentifier);
                        if (dao != null)
                        {
                            type = dao.GetRootEntityType();
                        }
                    }
                }
                else
                {
                    // Built-in entities map directly from the enum value to their domain type.
                    type = EntityUtils.GetType(re);
                }
            }

            return type;
        }

        /// <summary>Gets a list of the given requests in parameter</summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="criteria">The criteria.</param>
        /// <param name="entityOnly">If is entity onley request</param>
        /// <returns>the list of the datas</returns>
        public static IModelResponse GetRequests(DaoFactory daoFactory, DaoTransaction daoTransaction, string entity, IList<Criterion> criteria, bool entityOnly = false)
        {
            // The query targets stored requests (Entity = Request), so its results are RequestPoco
            // rows, which Extract converts to RequestModel objects.
            RequestModel requestList = new RequestModel();
            requestList.Entity = RequestEntity.Request;
            // Entity-only lookups of "Agent" skip the plugin criteria entirely, which makes the
            // query match on the entity name alone.
            AbstractCriteria entityCriteria = entityOnly && entity == "Agent" ? null : ReportingUtils.GetPluginEntityCriteria(daoFactory, daoTransaction, entity);
            // When plugin criteria exist, the name criterion matches "Agent" rather than the given
            // entity. For example, with entity "Inventory" and plugin criteria C (not entity-only)
            // the filter becomes C OR Entity == "Agent". With entity-only set, C alone is used.
            Criterion entityNameCriterion = new Criterion { Field = "Entity", Operator = CriterionOperator.Equals, Value = entityCriteria == null ? entity : "Agent" };
            if (entityCriteria != null && !entityOnly)
            {
                entityCriteria = ReportingUtils.AddCriterion(entityCriteria, entityNameCriterion, CriteriaOperator.Or);
            }

            // Exactly one of the plugin criteria or the name criterion is added first, and the
            // caller's criteria are then added after it.
            ReportingUtils.AddCriteria(requestList, entityCriteria ?? entityNameCriterion);
            foreach (Criterion crit in criteria)
            {
                ReportingUtils.AddCriteria(requestList, crit);
            }

            var adapter = new WebServiceAdapter();
            RequestPoco requestPoco = null;
            // The adapter fills requestPoco from the model, and GetDatas runs it on the caller's
            // transaction.
            adapter.LoadRequest(requestList, ref requestPoco);
            return GetDatas(requestPoco, daoTransaction);
        }

        /// <summary>Generate a request from a request giving the layout and a request giving the condition</summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="layout">The name of the request giving the projection</param>
        /// <param name="filter">The name of the request giving the condition</param>
        /// <returns>the request with the selections and the criterion</returns>
        public static RequestPoco InitializeRequestFromLayoutAndFilter(DaoFactory daoFactory, DaoTransaction daoTransaction, string layout, string filter)
        {
            // The result stays null when both names are missing or when the two requests target
            // different non-Agent entities.
            RequestPoco requestPoco = null;
            DaoRequest daoRequest = daoFactory.CreateDaoRequest(daoTransaction);
            RequestPoco layoutPoco = daoRequest.Get(layout);
            // Each loaded request is evicted before its Projections and Criteria are reused in a
            // new, unsaved RequestPoco.
            daoTransaction.Evict(layoutPoco);
            RequestPoco filterPoco = daoRequest.Get(filter);
            daoTransaction.Evict(filterPoco);
            if (layoutPoco != null || filterPoco != null)
            {
                // The filter decides the entity when there is no layout, or when the layout is
                // Agent-based and a filter exists. Example: layout "Sales" (Agent) and filter
                // "Open" (Ticket) give Name "Sales-Open", Entity "Ticket", with the layout's
                // projections and the filter's criteria.
                if (layoutPoco == null || (layoutPoco.Entity == "Agent" && filterPoco != null))
                {
                    requestPoco = new RequestPoco
                                      {
                                          Name = layoutPoco != null ? layoutPoco.Name + "-" + filterPoco.Name : filterPoco.Name,
                                          Entity = filterPoco.Entity,
                                          Projections = layoutPoco != null ? layoutPoco.Projections : null,
                                          Criteria = filterPoco.Criteria
                                      };
                }
                else if (filterPoco == null || filterPoco.Entity == "Agent" || layoutPoco.Entity == filterPoco.Entity)
                {
                    requestPoco = new RequestPoco
                                      {
                                          Name = filterPoco != null ? layoutPoco.Name + "-" + filterPoco.Name : layoutPoco.Name,
                                          Entity = layoutPoco.Entity,
                                          Projections = layoutPoco.Projections,
                                          Criteria = filterPoco != null ? filterPoco.Criteria : null
                                      };
                }
            }

            return requestPoco;
        }

        /// <summary>
        /// Gets the last manual group in tree
        /// </summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="groupId">Last group contained in filter (must be manual)</param>
        /// <param name="entity">The root entity of the automatic groups crossed, if any</param>
        /// <returns>the last manual group</returns>
        public static Group GetLastManualGroup(DaoFactory daoFactory, DaoTransaction daoTransaction, int groupId, out string entity)
        {
            // The out entity stays null unless an automatic group with a RootEntity is passed
            // while walking the tree.
            entity = null;
            Group group = daoFactory.CreateDaoGroup(daoTransaction).Get(groupId);
            // Walks up the parent chain from the given group until it reaches a manual group or a
            // null parent.
            while (group != null && !(group is GroupManual))
            {
                if (group is GroupAuto)
                {
                    if ((group as GroupAuto).RootEntity != null)
                    {
                        // Each automatic group seen overwrites the entity, so the root entity of
                        // the automatic group closest to the manual group wins.
                        entity = (group as GroupAuto).RootEntity;
                    }

                    group = (group as GroupDynamic).Parent;
                }
            }

            return group;
        }

        /// <summary>Populates a request with the group, property, filter and order criteria</summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="request">The context request. Must contains the request entity</param>
        /// <param name="sidx">Index of the column (client order)</param>
        /// <param name="sord">Order (client)</param>
        /// <param name="filters">Filters array</param>
        /// <param name="groupId">Last group contained in filter (must be manual)</param>
        /// <param name="propvalues">Property values that entities must contains</param>
        public static void PopulateRequest(DaoFactory daoFactory, DaoTransaction daoTransaction, RequestPoco request, string sidx, string sord, object filters, int groupId, object propvalues)
        {
            // Get group requirement
            string entity;
            // The group lookup runs first because an automatic group's root entity replaces the
            // request entity before any criteria are built on it.
            Group group = GetLastManualGroup(daoFactory, daoTransaction, groupId, out entity);
            request.Entity = entity ?? request.Entity;
            // The original groupId is passed along with the resolved manual group, so the criteria
            // can use both the manual ancestor and the group that was asked for.
            request.SetGroupsCriteria(group, groupId);
            // The extract helpers may return null, and that null is passed straight into the
            // request setters.
            List<JsonGroupValue> values = ExtractPropvalues(propvalues);
            request.SetPropertiesCriteria(values);
            JsonFilter jsonFilter = ExtractFilters(filters);
            request.InsertFilters(jsonFilter);
            request.InsertOrders(daoFactory, daoTransaction, sidx, sord);
        }

        /// <summary>
        /// Extracts the propvalues.
        /// </summary>
        /// <param name="propvalues">The propvalues.</param>
        /// <returns>extracted filters</returns>
        public static List<JsonGroupValue> ExtractPropvalues(object propvalues)
        {
            // Returns null unless propvalues is a non-empty string array.
            List<JsonGroupValue> values = null;
            if (propvalues != null)
            {
                string[] strings = propvalues as string[];
                if (strings != null && strings.Length > 0)
                {
                    var serializer = new JavaScriptSerializer();
                    // Only the first string is read, and it must hold a JSON array of
                    // JsonGroupValue objects.
                    values = serializer.Deserialize<List<JsonGroupValue>>(strings[0]);
                }
            }

            return values;
        }

        /// <summary>
        /// Extracts the filters.
        /// </summary>
        /// <param name="filters">The filters.</param>
        public static JsonFilter ExtractFilters(object filters)
        {
            JsonFilter jsonFilter = null;
            // Any string sequence is accepted, and only its first element is deserialized as a
            // single JsonFilter object.
            if (filters != null && filters is IEnumerable<string>)
            {
                IEnumerator<string> enumerator = (filters as IEnumerable<string>).GetEnumerator();
                enumerator.MoveNext();
                var serializer = new JavaScriptSerializer();
                jsonFilter = serializer.Deserialize<JsonFilter>(enumerator.Current);
            }

            return jsonFilter;
        }

        /// <summary>
        /// Determines whether [has agent poco] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>
        /// 	<c>true</c> if [has agent poco] [the specified type]; otherwise, <c>false</c>.
        /// </returns>
        public static bool TypeContainsAgentPoco(Type type)
        {
            bool isAgentPoco = false;
            if (type != null)
            {
                // Looks up a public property named exactly "Agent"; it counts only if its declared
                // type is AgentPoco itself.
                PropertyInfo info = type.GetProperty("Agent");
                isAgentPoco = info != null && info.PropertyType == typeof (AgentPoco);
            }

            return isAgentPoco;
        }

        /// <summary>Gets the datas corresponding to the given layoyut and filter</summary>
        /// <param name="requestPoco">The request poco.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="requestLimit">The request limit.</param>
        /// <param name="selectedAgents">The agents the datas are restricted to</param>
        /// <returns>the datas the require</returns>
        public static IModelResponse GetDatas(RequestPoco requestPoco, DaoTransaction daoTransaction, RequestLimit requestLimit = null, IList<Guid> selectedAgents = null)
        {
            IModelResponse response = null;
            if (requestPoco != null)
            {
                // A new factory is created, but every DAO it makes works on the caller's
                // transaction.
                var factory = new DaoFactory();
                var dao = factory.CreateDaoRequest(daoTransaction);

                // The entity type is worked out from the request's entity string. It decides
                // whether the agent criteria below apply and is later passed to Extract and
                // Dictionarize.
                Type entity = GetEntityType(factory, daoTransaction, requestPoco.Entity);
                bool isAgent = TypeContainsAgentPoco(entity);
                // Add critetion handling removed agent
                if (isAgent)
                {
                    // For agent-bearing entities, rows whose agent has Removed == "false" are the
                    // only ones kept, AND-ed onto any existing criteria.
                    AbstractCriteriaPoco criteria = new CriterionPoco
                                                        {
                                                            Field = "Agent.Removed",
                                                            Value = "false",
                                                            Operator = (int)CriterionOperator.Equals
                                                        };
                    if (requestPoco.Criteria == null)
                    {
                        requestPoco.Criteria = criteria;
                    }
                    else
                    {
                        requestPoco.Criteria = new CriteriaPoco
                                                   {
                                                       Left = requestPoco.Criteria,
                                                       LogicalOperator = (int)CriteriaOperator.And,
                                                       Right = criteria
                                                   };
                    }
                }

                // Both operands are evaluated here, so isAgent is checked even when selectedAgents
                // is null.
                if (selectedAgents != null & isAgent)
                {
                    AbstractCriteriaPoco agentCriteria = null;
                    foreach (Guid selectedAgent in selectedAgents)
                    {
                        AbstractCriteriaPoco temp = new CriterionPoco
                                                        {
                                                            Field = "Agent.AgentIdentifier",
                                                            Value = selectedAgent.ToString(),
                                                            Operator = (int)CriterionOperator.Equals
                                                        };
                        // Selected agents are chained into a left-nested OR. Example: agents A, B,
                        // C give ((Id == A OR Id == B) OR Id == C), which is then AND-ed onto the
                        // request criteria.
                        agentCriteria = agentCriteria != null
                                            ? new CriteriaPoco { Left = agentCriteria, LogicalOperator = (int)CriteriaOperator.Or, Right = temp }
                                            : temp;
                    }

                    if (agentCriteria != null)
                    {
                        requestPoco.Criteria = new CriteriaPoco
                                                   {
                                                       Left = requestPoco.Criteria,
                                                       LogicalOperator = (int)CriteriaOperator.And,
                                                       Right = agentCriteria
                                                   };
                    }
                    else
                    {
                        // An empty selection list adds an equality test against a null identifier
                        // instead of leaving the agent filter off.
                        requestPoco.Criteria = new CriteriaPoco
                                                   {
                                                       Left = requestPoco.Criteria,
                                                       LogicalOperator = (int)CriteriaOperator.And,
                                                       Right = new CriterionPoco
                                                                   {
                                                                       Field = "Agent.AgentIdentifier",
                                                                       Value = null,
                                                                       Operator = (int)CriterionOperator.Equals
                                                                   }
                                                   };
                    }
                }

                IList<string> failedProperties = new List<string>();
                // Each projection is replaced in place by its evaluated form, so the request's
                // projection list is changed for Extract and for any later use of the request.
                for (int i = 0; i < requestPoco.Projections.Count; i++)
                {
                    ProjectionPoco projection = requestPoco.Projections[i];
                    requestPoco.Projections[i] = dao.EvaluateProjectionPoco(projection);
                }

                // QueryFromRequest fills failedProperties with properties it could not resolve,
                // and requestLimit is passed through unchanged.
                IList<object> results = dao.QueryFromRequest(requestPoco, ref failedProperties, requestLimit);
                // Success needs rows and zero failed properties; any failure discards all results.
                if (results != null && failedProperties.Count == 0)
                {
                    response = new ValidResponse { Data = Extract(entity, requestPoco.Projections, results) };
                }
                else
                {
                    // Each failed property becomes one error message. A null result with no
                    // failures gives an empty error list.
                    response = new ListErrorResponse();
                    foreach (string failedProperty in failedProperties)
                    {
                        (response as ListErrorResponse).Add(new ErrorResponse { Message = failedProperty });
                    }
                }
            }
            else
            {
                // A null request, for example a name that did not resolve, gives a single error
                // response.
                response = new ErrorResponse { Message = "Bad XML request" };
            }

            return response;
        }

        /// <summary>
        /// Converts each result row on its own: stored requests become RequestModel objects through
        /// the web service adapter, and every other row becomes a dictionary keyed by projection
        /// field.
        /// </summary>
        private static IList<object> Extract(Type entity, IList<ProjectionPoco> projections, IList<object> results)
        {
            IList<object> ret = new List<object>();
            var adapter = new WebServiceAdapter();
            foreach (object objects in results)
            {
                if (objects is RequestPoco)
                {
                    RequestModel requestModel = null;
                    adapter.ExtractRequest(objects as RequestPoco, ref requestModel);
                    ret.Add(requestModel);
                }
                else
                {
                    ret.Add(Dictionarize(entity, projections, objects));
                }
            }

            return ret;
        }

        /// <summary>
        /// Each call opens its own transaction for projection lookups and entity adaptation, and
        /// closes it before returning, recursive calls included.
        /// </summary>
        private static Dictionary<string, object> Dictionarize(Type entity, IList<ProjectionPoco> projections, object objects)
        {
            var ret = new Dictionary<string, object>();
            var factory = new DaoFactory();
            var transaction = factory.CreateDaoTransaction();
            var daoRequest = factory.CreateDaoRequest(transaction);
            IList<string> failedSubProperty = new List<string>();
            // A list row holds one flat value per leaf projection, in projection order, and index
            // walks through it as projections are matched.
            if (objects is IList<object>)
            {
                var list = objects as IList<object>;
                int index = 0;
                foreach (ProjectionPoco p in projections)
                {
                    // GetFinalProjections gives either a single ProjectionPoco (one value) or a
                    // list of sub-projections (one value per item).
                    object proj = daoRequest.GetFinalProjections(entity, p, ref failedSubProperty);
                    string key = p.Field;
                    if (proj is ProjectionPoco)
                    {
                        // A field that repeats keeps its first value.
                        if (!ret.ContainsKey(key))
                        {
                            object obj = list[index++];
                            if (obj is Manager.Common.Domain.Common.Entity)
                            {
                                // Domain entities are passed through the manager adapter, so
                                // callers get the adapted form rather than the entity itself.
                                object adaptedObj = AdapterFactory.GetManagerAdapter(transaction).Extract(obj as Manager.Common.Domain.Common.Entity);
                                ret.Add(key, adaptedObj);
                            }
                            else
                            {
                                ret.Add(key, obj);
                            }
                        }
                    }
                    else if (proj is List<ProjectionPoco>)
                    {
                        // Takes as many row values as there are sub-projections. Example:
                        // projections [Name, Agent] with Agent expanding to two sub-projections
                        // and row [n, id, an] give {Name: n, Agent: {...built from [id, an]}}.
                        var temp = new List<object>();
                        for (int i = 0; i < (proj as List<ProjectionPoco>).Count; i++)
                        {
                            temp.Add(list[index++]);
                        }

                        // The recursion builds a nested dictionary from the sub-projections and
                        // their slice of values, passing the same root entity type down.
                        ret.Add(key, Dictionarize(entity, proj as List<ProjectionPoco>, temp));
                    }
                }
            }
            else if (objects is Manager.Common.Domain.Common.Entity)
            {
                object adaptedObj = AdapterFactory.GetManagerAdapter(transaction).Extract(objects as Manager.Common.Domain.Common.Entity);
                // A whole-entity row is keyed by the adapted object's runtime type name.
                ret.Add(adaptedObj.GetType().Name, adaptedObj);
            }
            else if (projections.Count != 0)
            {
                // its a value
                string name = projections[0].Field;
                // A single scalar row is keyed by the first projection's field.
                ret.Add(name, objects);
            }
            else
            {
                // With no projections at all, the key is the entity name that EntityUtils gives
                // for the entity type.
                ret.Add(EntityUtils.GetEntity(entity).ToString(), objects);
            }

            // Closes the per-call transaction opened above, after all adaptation that used it is
            // done.
            transaction.CloseSession();
            return ret;
        }

        /// <summary>
        /// Gets the datas from template.
        /// </summary>
        /// <param name="requestName">Name of the request.</param>
        /// <returns>
        /// data response
        /// </returns>
        public static IModelResponse GetDatasFromTemplate(string requestName)
        {
            // Uses its own factory and transaction instead of a caller's, and closes that session
            // once the response has been built.
            DaoFactory factory = new DaoFactory();
            DaoTransaction transaction = factory.CreateDaoTransaction();
            // If the name lookup yields null, GetDatas returns its "Bad XML request" error.
            IModelResponse response = GetDatas(factory.CreateDaoRequest(transaction).Get(requestName), transaction);
            transaction.CloseSession();
            return response;
        }
    }
}
