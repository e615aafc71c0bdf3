/*
 * Recomputes conformity for a set of agents after some of their properties change. Inside a
 * read-only transaction, Do takes one of two paths. With no property types, it recalculates every
 * template found for the agents. Otherwise it maps the types to property ids, then to templates
 * for those agents and properties, and passes the types on to the engine. Errors are logged, and
 * both lists are cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Conformity;
using Miletia.Dao;

namespace Miletia.Manager.Conformity
{
	public class CompliancePropertiesInterceptorAction : ComplianceBaseInterceptorAction
	{
		private readonly IList<int> _agents;
		private readonly IList<ConformityPropertyType> _propertyTypes;
		private readonly DaoFactory _daoFactory;

		public CompliancePropertiesInterceptorAction(string name, IList<int> agentIds, params ConformityPropertyType[] propertyTypes) : base(name)
		{
			_daoFactory = new DaoFactory();
			_agents = agentIds.ToList();
			_propertyTypes = new List<ConformityPropertyType>(propertyTypes);
		}

		public override void Do()
		{
			DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
			transaction.Begin(false);
			transaction.IsReadOnly = true;

			try
			{
				// The params array can be empty. In that case templates are chosen by agent alone,
				// and null is passed instead of property types.
				if (_propertyTypes.Count == 0)
				{
					var conformityTemplateIds = ConformityDataManager.Instance.GetTemplates(_agents);
					if (conformityTemplateIds.Count == 0)
					{
						return;
					}

					ConformityEngine.Instance.CleanAgentsConformityStateAndLaunchCalculation(Name, _agents, null, null, conformityTemplateIds, null);
				}
				else
				{
					IList<int> propertiesByType = _daoFactory.CreateDaoConformityProperty(transaction).GetProperties(_propertyTypes);
					if (propertiesByType.Count == 0)
					{
						return;
					}

					IList<int> templateIds = ConformityDataManager.Instance.GetTemplatesForProperties(_agents, propertiesByType);
					if (templateIds.Count == 0)
					{
						return;
					}

					// Unlike the first branch, the property types are passed through, so the
					// engine receives the types that triggered the action.
					ConformityEngine.Instance.CleanAgentsConformityStateAndLaunchCalculation(Name, _agents, null, null, templateIds, _propertyTypes);
				}
			}
			catch (Exception error)
			{
				_logger.Error($"An error occurs while processing {string.Join(", ", _propertyTypes)} properties for {_agents.Count} agents", error);
			}
			finally
			{
				transaction.CloseSession();
				// Once both lists are cleared, a later Do call would have zero agents and zero
				// types, so it would take the first branch.
				_agents.Clear();
				_propertyTypes.Clear();
			}
		}
	}
}
