/*
 * Helpers that build and check report requests. The extension methods grow a RequestModel or a
 * criteria tree by wrapping what exists in a new Criteria node. GetPluginEntityCriteria builds an
 * OR chain of Entity filters for enabled plugins whose root type has an AgentPoco Agent property.
 * CheckCriterionValue converts a text value to the type of the named field and reports the outcome
 * in a CheckedValue, and ReportingException carries a formatted message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.PluginsEngine;

namespace Miletia.ReportingEngine
{
	public static class ReportingUtils
    {
        /// <summary>
        /// Inserts at the front only when no projection has the same Field, creating the list on
        /// first use; returns the same model so calls can be chained.
        /// </summary>
        public static RequestModel AddProjection(this RequestModel requestModel, Projection projection)
        {
            if (requestModel.Projections == null)
            {
                requestModel.Projections = new List<Projection>();
            }

            if (!requestModel.Projections.Exists(x => x.Field == projection.Field))
            {
                requestModel.Projections.Insert(0, projection);
            }
            return requestModel;
        }

        /// <summary>
        /// The first criteria becomes the root and each later one wraps it, so adding a, b then c
        /// gives ((a AND b) AND c) with the default operator.
        /// </summary>
        public static RequestModel AddCriteria(this RequestModel requestModel, AbstractCriteria criteria, CriteriaOperator @operator = CriteriaOperator.And)
        {
            if (requestModel.Criteria == null)
            {
                requestModel.Criteria = criteria;
            }
            else
            {
                requestModel.Criteria = new Criteria
                {
                    Left = requestModel.Criteria,
                    LogicalOperator = @operator,
                    Right = criteria
                };
            }
            return requestModel;
        }

        public static AbstractCriteria AddCriterion(this AbstractCriteria criteria, Criterion criterion, CriteriaOperator @operator = CriteriaOperator.And)
        {
            // A null criterion leaves the tree as it was.
            if (criterion != null)
            {
                criteria = new Criteria
                {
                    Left = criteria,
                    LogicalOperator = @operator,
                    Right = criterion
                };
            }
            return criteria;
        }

        public static AbstractCriteria GetPluginEntityCriteria(DaoFactory daoFactory, DaoTransaction daoTransaction, string entityFilter)
        {
            AbstractCriteria abstractCriteria = null;
            foreach (PluginPoco plugin in daoFactory.CreateDaoPlugin(daoTransaction).GetAllEnabled())
            {
                string fullPluginName = string.Format("Plugin/{0}", plugin.PluginName);
                Dao.Repository.IPluginDao pluginDao = PluginsManager.Instance.GetPluginExtension<Dao.Repository.IPluginDao>(plugin.PluginIdentifier);
                if (pluginDao != null)
                {
                    // A plugin is included when no filter is given, when the filter is exactly
                    // Plugin/<PluginName>, or when the filter is Agent, which takes every
                    // qualifying plugin. Example: with enabled plugins A and B both qualifying and
                    // no filter, the result is Entity = Plugin/A OR Entity = Plugin/B; with none
                    // qualifying it is null.
                    if (string.IsNullOrEmpty(entityFilter) || fullPluginName == entityFilter || entityFilter == "Agent")
                    {
                        PropertyInfo agentProperty = pluginDao.GetRootEntityType().GetProperty("Agent");
                        // The Agent property must be exactly of type AgentPoco, not a subtype.
                        if (agentProperty != null && agentProperty.PropertyType == typeof (AgentPoco))
                        {
                            Criterion pluginCriterion = new Criterion {Field = "Entity", Operator = CriterionOperator.Equals, Value = fullPluginName};
                            abstractCriteria = abstractCriteria == null ? pluginCriterion : AddCriterion(abstractCriteria, pluginCriterion, CriteriaOperator.Or);
                        }
                    }
                }
            }

            return abstractCriteria;
        }

        /// <summary>
        /// Returns null when the field lookup or the cast fails without yielding an Exception.
        /// Otherwise the result is either valid with the converted value, or invalid with a
        /// message.
        /// </summary>
        public static CheckedValue CheckCriterionValue(DaoFactory daoFactory, DaoTransaction daoTransaction, string entity, string field, string value, CultureInfo culture = null)
        {
            CheckedValue checkedValue = null;
            Type entityType = Old.Reporting.GetEntityType(daoFactory, daoTransaction, entity);
            object expressionMetaData = null;
            if (ManagerCommon.TryGetExpression(entityType, field, out expressionMetaData) && expressionMetaData is System.Linq.Expressions.Expression)
            {
                object castProperty = null;
                if (ManagerCommon.TryCast((expressionMetaData as System.Linq.Expressions.Expression).Type, value, out castProperty, culture))
                {
                    checkedValue = new CheckedValue {IsValid = true, Message = string.Empty, Value = castProperty, IsDate = castProperty is DateTime};
                }
                else if (castProperty is Exception)
                {
                    Exception exception = castProperty as Exception;
                    string exceptionMessage = string.Empty;
                    // Collects messages down the InnerException chain, one per line, skipping
                    // TargetInvocationException wrappers. A reflection wrapper around a
                    // FormatException therefore reports only the FormatException message.
                    do
                    {
                        if (exception.GetType() != typeof (TargetInvocationException))
                        {
                            exceptionMessage += (!string.IsNullOrEmpty(exceptionMessage) ? "\n" : string.Empty) + exception.Message;
                            
                        }
                        exception = exception.InnerException;
                    } while (exception != null);
                    checkedValue = new CheckedValue {IsValid = false, Message = exceptionMessage};
                }
            }
            else if (expressionMetaData is Exception)
            {
                checkedValue = new CheckedValue {IsValid = false, Message = (expressionMetaData as Exception).Message};
            }
            return checkedValue;
        }
	}

    /// <summary>
    /// Value and IsDate are set only for a valid result.
    /// </summary>
    public class CheckedValue
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public object Value { get; set; }
        public bool IsDate { get; set; }
    }

    /// <summary>
    /// Reporting Exception must be throw (with message) when a request has been badly written
    /// </summary>
    public class ReportingException : Exception
    {
        /// <summary>
        /// The message is a composite format string filled from parameters.
        /// </summary>
        public ReportingException(string message, params object[] parameters)
            : base(string.Format(message, parameters))
        {
        }

        /// <summary>
        /// Keeps the message as given and attaches the inner exception.
        /// </summary>
        public ReportingException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
}
