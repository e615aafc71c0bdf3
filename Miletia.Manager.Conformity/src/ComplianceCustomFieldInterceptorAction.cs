/*
 * Recomputes conformity for a set of agents after a custom field changes. Do opens a read-only
 * transaction, finds the conformity properties tied to that field, then the templates for those
 * agents and properties, and asks the conformity engine to clear state and recalculate. Errors are
 * logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao;

namespace Miletia.Manager.Conformity
{
	public class ComplianceCustomFieldInterceptorAction : ComplianceBaseInterceptorAction
	{
		private readonly IList<int> _agents;
		private readonly int _customFieldId;
		private readonly DaoFactory _daoFactory;

		public ComplianceCustomFieldInterceptorAction(string name, int customFieldId, ICollection<int> agents) : base(name)
		{
			_daoFactory = new DaoFactory();
			_customFieldId = customFieldId;
			// ToList makes a private copy, so the clear in finally leaves the caller's collection
			// untouched.
			_agents = agents.ToList();
		}

		public override void Do()
		{
			DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
			transaction.Begin(false);
			transaction.IsReadOnly = true;

			try
			{
				IList<int> propertiesForCustomField = _daoFactory.CreateDaoConformityProperty(transaction).GetPropertiesForUpdatedCustomField(_customFieldId);
				if (propertiesForCustomField.Count == 0)
				{
					return;
				}

				IList<int> templateIds = ConformityDataManager.Instance.GetTemplatesForProperties(_agents, propertiesForCustomField);
				if (templateIds.Count == 0)
				{
					return;
				}

				ConformityEngine.Instance.CleanAgentsConformityStateAndLaunchCalculation(Name, _agents, null, null, templateIds, null);
			}
			catch (Exception error)
			{
				_logger.Error($"An error occurs while processing CustomField property for {_agents.Count} agents", error);
			}
			finally
			{
				transaction.CloseSession();
				// After Do the list is empty, so a later Do call sees zero agents.
				_agents.Clear();
			}
		}
	}
}
