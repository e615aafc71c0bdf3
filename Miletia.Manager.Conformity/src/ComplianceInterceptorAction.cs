/*
 * Recomputes conformity for the agents in a template's scope after that template changes. Do loads
 * the template in a read-only transaction and returns quietly if it no longer exists. It then
 * collects the enrolled and not-enrolled agents in its scope and has the engine clear state and
 * recalculate for that one template. Failures are logged, and the session is closed in finally.
 */
using System;
using System.Collections.Generic;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Conformity;

namespace Miletia.Manager.Conformity
{
	public class ComplianceInterceptorAction : ComplianceBaseInterceptorAction
	{
		private readonly int _templateId;
		private readonly DaoFactory _daoFactory;

		public ComplianceInterceptorAction(string name, int templateId) : base(name)
		{
			_daoFactory = new DaoFactory();
			_templateId = templateId;
		}

		public override void Do()
		{
			DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
			transaction.Begin(false);
			transaction.IsReadOnly = true;

			try
			{
				DaoAgent daoAgent = _daoFactory.CreateDaoAgent(transaction);

				ConformityTemplatePoco conformityTemplatePoco = _daoFactory.CreateDaoConformity(transaction).Get(_templateId);
				if (conformityTemplatePoco == null)
				{
					return;
				}

				var enrolled = daoAgent.GetEnrolledInScope(conformityTemplatePoco, false);
				var notEnrolled = daoAgent.GetNotEnrolledInScope(conformityTemplatePoco, false);
				// Both lists are passed even when one is empty; the engine call is skipped only
				// when both are empty.
				if (enrolled.Count > 0 || notEnrolled.Count > 0)
				{
					ConformityEngine.Instance.CleanAgentsConformityStateAndLaunchCalculation(Name, enrolled, notEnrolled, null, new List<int> { conformityTemplatePoco.Id }, null);
				}
			}
			catch (Exception error)
			{
				_logger.Error($"Error during update conformity for template id={_templateId}", error);
			}
			finally
			{
				transaction.CloseSession();
			}
		}
	}
}
