/*
 * Decides whether an automatic policy should run because a watched value on an agent changed, and
 * does this in two ways. For a single agent update, IsRunNeeded reads the watched value by
 * reflection from the old and new agent snapshots through GetProperty, and, when an expected value
 * is set, tests the new value against Condition in memory. For a run over a whole recipe, RunOnce
 * expands the recipe's granted groups and queries enrolled agents in them, with the same condition
 * turned into a query filter. It then packs the returned rows into one multiple-agent data object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using static Miletia.Dao.Utils.QueryUtils;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    /// <summary>
    /// Serializable settings object: its four properties drive both the in-memory check of one
    /// agent and the query built for RunOnce.
    /// </summary>
    [Serializable]
    public class AgentChangedTrigger : ITriggerSettings<AgentChangedTriggerData, MultipleAgentChangedTriggerData>, IUpdatedTrigger
    {
        /// <summary>
        /// Dot-separated property path, read from AgentPoco by GetProperty, where a segment may
        /// carry a Uniq or Total prefix; query filters use this text as the property name exactly
        /// as it stands.
        /// </summary>
        public string ValueToWatch { get; set; }

        /// <summary>
        /// Lowercased for the in-memory comparison but passed unchanged, sometimes wrapped in
        /// wildcards, to the query filter; when empty, the single-agent check fires on any change
        /// of the watched value.
        /// </summary>
        public string ValueExpected { get; set; }

        public ExpressionCondition Condition { get; set; }

        /// <summary>
        /// When true, every single-agent update fires and RunOnce adds no filter on the watched
        /// value.
        /// </summary>
        public bool AnyValue { get; set; }

        private bool IsRunNeededAfterTaskResponseReceived(DaoTransaction transaction, ref AgentChangedTriggerData triggerData)
        {
            // AnyValue short-circuits everything; otherwise both snapshots must be present, and a
            // missing one leaves the result false.
            bool isRunNeeded = this.AnyValue;
            if (!isRunNeeded && (triggerData.OldAgent != null) && (triggerData.Agent != null))
            {
                try
                {
                    var newValue = this.GetProperty<AgentPoco>(this.ValueToWatch, triggerData.Agent);

                    // With no expected value, only a real change counts, and only if the old
                    // snapshot had been inventoried, so an old LastInventory of DateTime.MinValue
                    // never fires here.
                    if (string.IsNullOrEmpty(this.ValueExpected))
                    {
                        if (triggerData.OldAgent.LastInventory != DateTime.MinValue)
                        {
                            isRunNeeded = this.GetProperty<AgentPoco>(this.ValueToWatch, triggerData.OldAgent) != newValue;
                        }
                    }
                    else
                    {
                        // With an expected value, an inventoried agent fires only when the value
                        // changed and the new value meets Condition; a never-inventoried agent is
                        // tested on its new value alone, so a first value 'windows 10' against
                        // Start 'Win' fires.
                        if (triggerData.OldAgent.LastInventory != DateTime.MinValue)
                        {
                            var oldValue = this.GetProperty<AgentPoco>(this.ValueToWatch, triggerData.OldAgent);

                            if (oldValue != newValue)
                            {
                                isRunNeeded = this.GetInventoryChangedResult(newValue);
                            }
                        }
                        else
                        {
                            isRunNeeded = this.GetInventoryChangedResult(newValue);
                        }
                    }

                    // Writes the watched path onto the same data object the caller holds; an
                    // exception above skips this.
                    triggerData.ValueToWatch = this.ValueToWatch;
                }
                catch (Exception)
                {
                    // Any exception from reflection or the string tests, including a null watched
                    // value, is logged here and leaves the result false.
                    Logger.GetLogger(this).Error("Cannot find property : {0}", this.ValueToWatch);
                }
            }

            return isRunNeeded;
        }

        /// <summary>
        /// Compares the new value, already lowercased by GetProperty, with the lowercased
        /// ValueExpected using plain string methods; a Condition not listed returns false. Totals
        /// are compared as text, so '12' Contains '1' is true.
        /// </summary>
        private bool GetInventoryChangedResult(string newValue)
        {
            bool isRunNeeded = false;

            string expectedLowerCase = this.ValueExpected.ToLower();

            switch (this.Condition)
            {
                case ExpressionCondition.EqualTo:
                    isRunNeeded = newValue == expectedLowerCase;
                    break;
                case ExpressionCondition.NotEqualTo:
                    isRunNeeded = newValue != expectedLowerCase;
                    break;
                case ExpressionCondition.Contains:
                    isRunNeeded = newValue.Contains(expectedLowerCase);
                    break;
                case ExpressionCondition.NotContains:
                    isRunNeeded = !newValue.Contains(expectedLowerCase);
                    break;
                case ExpressionCondition.Start:
                    isRunNeeded = newValue.StartsWith(expectedLowerCase);
                    break;
                case ExpressionCondition.End:
                    isRunNeeded = newValue.EndsWith(expectedLowerCase);
                    break;
                case ExpressionCondition.NotStarted:
                    isRunNeeded = !newValue.StartsWith(expectedLowerCase);
                    break;
                case ExpressionCondition.NotEnded:
                    isRunNeeded = !newValue.EndsWith(expectedLowerCase);
                    break;
            }

            return isRunNeeded;
        }

        /// <summary>
        /// Single-agent data goes through the change check; multiple-agent data runs only when its
        /// TargetGroupId is -2, and any other data type returns false.
        /// </summary>
        public bool IsRunNeeded<V>(DaoTransaction transaction, ref V triggerData)
            where V : class, ITriggerData
        {
            bool isRunNeeded = false;
            if (triggerData is AgentChangedTriggerData)
            {
                var data = triggerData as AgentChangedTriggerData;
                isRunNeeded = this.IsRunNeededAfterTaskResponseReceived(transaction, ref data);
            }
            else if ((triggerData is MultipleAgentChangedTriggerData) && (triggerData as MultipleAgentChangedTriggerData).TargetGroupId == -2)
            {
                isRunNeeded = true;
            }
            return isRunNeeded;
        }

        /// <summary>
        /// Gathers the manual groups GetAllFromGroup returns for each group granted to the recipe,
        /// then queries matching agents in them; returns null when no agent matches.
        /// </summary>
        public MultipleAgentChangedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            DaoFactory daoFactory = new DaoFactory();

            var recipe = daoFactory.CreateDaoRecipe(transaction);
           
            var groupManualRepository = daoFactory.CreateDaoGroupManual(transaction);
            List<GroupManual> groupeManual = new List<GroupManual>();
            foreach (GroupManual target in recipe.Get(recipeId).GroupsGranted)
            {
                groupeManual.AddRange(groupManualRepository.GetAllFromGroup(target, null));
            }

           IList<object> result = GetAllAgentsMatchingValueToWatchInScope(transaction, groupeManual);

            return this.CreateMultipleAgentChangedTriggerDataFromResults(recipeId, result, transaction);
        }

        /// <summary>
        /// Each row is an object array in the order set by GetAllAgentsMatchingValueToWatchInScope:
        /// the agent identifier as Guid text, the numeric id, then an optional group id. No rows
        /// yield null, not an empty list.
        /// </summary>
        private MultipleAgentChangedTriggerData CreateMultipleAgentChangedTriggerDataFromResults(int recipeId, IList<object> resultObjects, DaoTransaction transaction)
        {
            MultipleAgentChangedTriggerData triggerData = null;
            if (resultObjects.Count > 0)
            {
                triggerData = new MultipleAgentChangedTriggerData() { RecipeId = recipeId };
                foreach (object[] resultObject in resultObjects)
                {
                    AgentPoco agent = new AgentPoco() {
                        AgentIdentifier = new Guid(resultObject[0].ToString()),
                        Id = int.Parse(resultObject[1].ToString())
                    };

                    AgentPoco agentPoco = agent;
                    int tempGroupId;
                    // A group is attached only when a third column exists and its text parses as
                    // an int; it is then loaded through the session by that id.
                    if (resultObject.Length >= 3 && resultObject[2] != null && int.TryParse(resultObject[2].ToString(), out tempGroupId))
                    {
                        agentPoco.Group = transaction.Session.Load<GroupManual>(tempGroupId);
                    }
                    
                    triggerData.AgentsList.Add(agentPoco);
                }

            }
            return triggerData;
        }

        /// <summary>
        /// Without groups, the agentIds list becomes the filter instead; RunOnce always passes a
        /// group list.
        /// </summary>
        private IList<object> GetAllAgentsMatchingValueToWatchInScope(DaoTransaction transaction, List<GroupManual> groupManuals , List<Guid> agentIds = null)
        {
            QueryBuilderAgent queryBuilder = new QueryBuilderAgent(transaction.Session);
            // This property order fixes the column order that
            // CreateMultipleAgentChangedTriggerDataFromResults reads by index, so the two must
            // change together.
            queryBuilder.SetProperties(new QueryProperty("AgentIdentifier", "AgentIdentifier"),
                                       new QueryProperty("Id", "Id"),
                                       new QueryProperty("Groups.CurrentGroup", "Groups.CurrentGroup"));

            if (groupManuals!=null)
            {
                queryBuilder.AddGroupsFilter<AgentPoco>(groupManuals.Select(x=>x.Id).ToArray(), false);
            }
            else
            {
                queryBuilder.AddFilter<AgentPoco, Guid>("AgentIdentifier", agentIds);
            }
            

            // Restricts results to enrolled, non-removed agents with Licence '0' and a
            // LastInventory interval whose minimum is QueryBuilder.SqlDateTimeMin, before any
            // value filter is added.
            queryBuilder.AddFilter(new QueryValueFilter() { Property = "EnrollementState", Value = EnrollementState.Enrolled });
            queryBuilder.AddFilter(new QueryValueFilter() { Property = "Removed", Value = "0" });
            queryBuilder.AddFilter(new QueryValueFilter() { Property = "Licence", Value = "0" });
            queryBuilder.AddFilter(new QueryIntervalFilter() { Property = "LastInventory", MinValue = QueryBuilder.SqlDateTimeMin });

            if (!this.AnyValue)
            {
                this.AddFilterForTheExpectedValue(queryBuilder);
            }

            return queryBuilder.GetData<object>();
        }

        /// <summary>
        /// WriteFilterState and Dhcp are filtered as booleans when ValueExpected is exactly 'true'
        /// or 'false', and Condition is not applied on that path; any other text falls back to the
        /// wildcard filter.
        /// </summary>
        private void AddFilterForTheExpectedValue(QueryBuilderAgent queryBuilder)
        {
            if (this.ValueToWatch == "WriteFilterState" || this.ValueToWatch == "Dhcp")
            {
                if (this.ValueExpected == "false")
                {
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = false });
                }
                else if (this.ValueExpected == "true")
                {
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = true });
                }
                else
                {
                    this.AddFilterWithGoodOperator(queryBuilder);
                }
            }
            else
            {
                this.AddFilterWithGoodOperator(queryBuilder);
            }
        }

        /// <summary>
        /// Turns Condition into one value filter, where '*' marks the open side and Inverse negates
        /// the match: Contains 'win' becomes '*win*' and NotStarted 'win' becomes inverse 'win*'.
        /// An unlisted condition adds no filter.
        /// </summary>
        private void AddFilterWithGoodOperator(QueryBuilder<AgentPoco> queryBuilder)
        {
            switch (this.Condition)
            {
                case ExpressionCondition.EqualTo:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = this.ValueExpected });
                    break;

                case ExpressionCondition.Contains:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("*{0}*", this.ValueExpected) });
                    break;

                case ExpressionCondition.NotEqualTo:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = this.ValueExpected, Inverse = true });
                    break;

                case ExpressionCondition.Start:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("{0}*", this.ValueExpected) });
                    break;

                case ExpressionCondition.End:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("*{0}", this.ValueExpected) });
                    break;

                case ExpressionCondition.NotStarted:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("{0}*", this.ValueExpected), Inverse = true });
                    break;

                case ExpressionCondition.NotEnded:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("*{0}", this.ValueExpected), Inverse = true });
                    break;

                case ExpressionCondition.NotContains:
                    queryBuilder.AddFilter(new QueryValueFilter() { Property = this.ValueToWatch, Value = string.Format("*{0}*", this.ValueExpected), Inverse = true });
                    break;
            }
        }

        /// <summary>
        /// Walks the dot path from type T, carrying the current object along. After a segment whose
        /// type is a generic collection, the next lookup uses the element type while item stays the
        /// collection, which is why the last segment may go through GetValueWatched.
        /// </summary>
        public string GetProperty<T>(string property, object item)
        {
            string result = null;

            var properties = property.Split('.');
            Type objectType = typeof(T);
            foreach (var strProperty in properties)
            {
                bool isUnique = !string.IsNullOrWhiteSpace(strProperty) && strProperty.StartsWith("Uniq");
                bool isTotal = !string.IsNullOrWhiteSpace(strProperty) && strProperty.StartsWith("Total");
                // Replace strips every occurrence of the prefix, not only the leading one.
                string strPropertyClean = (isUnique) ? strProperty.Replace("Uniq", "") : (isTotal) ? strProperty.Replace("Total", "") : strProperty;
                var propertyInfo = objectType.GetProperty(strPropertyClean);
                // An unknown segment ends the walk with result still null, because result is set
                // only on the last segment.
                if (propertyInfo == null)
                {
                    break;
                }

                objectType = propertyInfo.PropertyType;
                if (strProperty == properties[properties.Length - 1])
                {
                    if (!IsEnumerable(item.GetType()))
                    {
                        try
                        {
                            // A null property value throws on ToString and becomes an empty
                            // string.
                            result = (propertyInfo.GetValue(item, null).ToString()).ToLower();
                        }
                        catch (NullReferenceException)
                        {
                            result = string.Empty;
                        }
                    }
                    else
                    {
                        result = this.GetValueWatched(item, propertyInfo, isUnique, isTotal);
                    }
                }
                else
                {
                    item = propertyInfo.GetValue(item, null);
                }

                if (IsEnumerable(objectType))
                {
                    objectType = objectType.GetGenericArguments()[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the property from the elements of a collection. Uniq and unprefixed segments both
        /// take the first element, and an empty collection gives null. Total sums the values that
        /// parse as int, so 2, 5 and 'n/a' give '7', and an empty collection gives '0'. A null
        /// element value throws to the caller.
        /// </summary>
        private string GetValueWatched(object item, PropertyInfo propertyInfo, bool isUnique, bool isTotal)
        {
            string result = null;
            int total = 0;
            foreach (object valueWatched in item as IEnumerable)
            {
                if (isUnique)
                {
                    result = (propertyInfo.GetValue(valueWatched, null).ToString()).ToLower();
                    break;
                }
                else if (isTotal)
                {
                    int tempTotal;
                    if (int.TryParse(propertyInfo.GetValue(valueWatched, null).ToString(), out tempTotal))
                    {
                        total += tempTotal;
                    }
                }
                else
                {
                    result = (propertyInfo.GetValue(valueWatched, null).ToString()).ToLower();
                    break;
                }
            }

            if (isTotal)
            {
                result = total.ToString();
            }

            return result;
        }

        /// <summary>
        /// True only for constructed generic types whose definition implements
        /// IEnumerable&lt;T&gt;, matched by interface name; arrays, strings and non-generic
        /// collections return false.
        /// </summary>
        private static bool IsEnumerable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().GetInterface(typeof(IEnumerable<>).Name) != null;
        }
    }
}
