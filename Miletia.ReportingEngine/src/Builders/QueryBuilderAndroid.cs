/*
 * Lets the reporting engine query Android-specific device columns alongside agent data, using
 * NHibernate criteria. InitializeProperties publishes six property names, and GetProperty turns
 * each name into a correlated scalar subquery. Each subquery walks from an AndroidDeviceAgentPoco
 * link row to its agent and to its Android device, keeps the rows whose agent id equals the outer
 * query's agent id, and returns one device column. Every value comes from its own subquery, so the
 * outer query needs no joins or sub-builders.
 */
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;
using Miletia.Common.Manager;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Dao.Utils;
using Miletia.Common;

namespace Miletia.ReportingEngine.Builders
{
    using QueryUtils = Miletia.Dao.Utils.QueryUtils;

	/// <summary>
	/// Builder rooted at AgentPoco whose extra columns all live on the Android device linked to an
	/// agent.
	/// </summary>
	public class QueryBuilderAndroid : QueryBuilder<AgentPoco>
	{
		public QueryBuilderAndroid(ISession session) : base(session)
		{ }

		/// <summary>
		/// Left empty because this builder has no nested builders; all of its columns are produced
		/// by subqueries in GetProperty.
		/// </summary>
		protected override void InitializeSubBuilders() { }

		protected override void InitializeProperties()
		{
			// Each key is a lambda returning the property name, and that name must match a case
			// label in GetProperty exactly, or the property is listed but yields no projection.
			devicesListProperties.Add(() => "ManagementType", new Property(typeof(AndroidManagementType), true, "QueryAndroid_AndroidManagementType"));
			devicesListProperties.Add(() => "RebootAvailable", new Property(typeof(bool), true, "QueryAndroid_AndroidRebootAvailable"));
			devicesListProperties.Add(() => "RelinquishOwnershipAvailable", new Property(typeof(bool), true, "QueryAndroid_AndroidRelinquishOwnershipAvailable"));
			devicesListProperties.Add(() => "LostModeAvailable", new Property(typeof(bool), true, "QueryAndroid_AndroidLostModeAvailable"));
			devicesListProperties.Add(() => "LostModeEnabled", new Property(typeof(bool), true, "QueryAndroid_AndroidLostModeEnabled"));
			devicesListProperties.Add(() => "PolicyCompliant", new Property(typeof(bool), true, "QueryAndroid_AndroidPolicyCompliant"));
		}

		/// <summary>
		/// Maps a registered property name to its subquery projection; T is the entity type of the
		/// query that will host the projection, and it decides how the outer agent id is
		/// referenced.
		/// </summary>
		protected override IProjection GetProperty<T>(string property)
		{
			IProjection projection = null;

			// There is no default case, so any name not listed below returns null.
			switch (property)
			{
				case "ManagementType":
					projection = GetManagementTypeProjection<T>();
					break;
				case "RebootAvailable":
					projection = GetRebootAvailableProjection<T>();
					break;
				case "RelinquishOwnershipAvailable":
					projection = GetRelinquishOwnershipAvailableProjection<T>();
					break;
				case "LostModeAvailable":
					projection =  GetLostModeAvailableProjection<T>();
					break;
				case "LostModeEnabled":
					projection =  GetLostModeEnabledProjection<T>();
					break;
				case "PolicyCompliant":
					projection =  GetPolicyCompliantProjection<T>();
					break;
			}

			// Callers receive null for unknown names and must handle that case.
			return projection;
		}

		/// <summary>
		/// Builds the subquery for the device's management type. The five methods below use the
		/// same shape and differ only in the column they project.
		/// </summary>
		private IProjection GetManagementTypeProjection<T>()
		{
			IProjection subAgentIdProjection;
			// When the host query is rooted at AgentPoco, the correlation uses rootPoco; for any
			// other root type, it uses an alias named "agent".
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				// The local is never assigned; NHibernate reads only its name, so the outer query
				// must have registered an alias called "agent" for this reference to resolve.
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			// These null locals act only as alias names inside the lambdas. Their names must stay
			// unique within the subquery.
			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			// The chain works from the inside out. It starts a detached subquery over the link
			// rows, steps to the agent as thisAgent and restricts it to the outer agent id, then
			// steps to the device and projects one column. For a scalar result, an agent should
			// have at most one linked device, and an agent with none yields null.
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.AndroidManagementType)));
		}

		/// <summary>
		/// Same correlated subquery shape, projecting the device's RebootAvailable flag.
		/// </summary>
		private IProjection GetRebootAvailableProjection<T>()
		{
			IProjection subAgentIdProjection;
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.RebootAvailable)));
		}

		/// <summary>
		/// Same correlated subquery shape, projecting RelinquishOwnershipAvailable.
		/// </summary>
		private IProjection GetRelinquishOwnershipAvailableProjection<T>()
		{
			IProjection subAgentIdProjection;
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.RelinquishOwnershipAvailable)));
		}

		/// <summary>
		/// Same correlated subquery shape, projecting LostModeAvailable.
		/// </summary>
		private IProjection GetLostModeAvailableProjection<T>()
		{
			IProjection subAgentIdProjection;
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.LostModeAvailable)));
		}

		/// <summary>
		/// Same correlated subquery shape, projecting LostModeEnabled.
		/// </summary>
		private IProjection GetLostModeEnabledProjection<T>()
		{
			IProjection subAgentIdProjection;
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.LostModeEnabled)));
		}

		/// <summary>
		/// Same correlated subquery shape, projecting PolicyCompliant.
		/// </summary>
		private IProjection GetPolicyCompliantProjection<T>()
		{
			IProjection subAgentIdProjection;
			if (typeof(T) == typeof(AgentPoco))
			{
				subAgentIdProjection = Projections.Property(() => rootPoco.Id);
			}
			else
			{
				AgentPoco agent = null;
				subAgentIdProjection = Projections.Property(() => agent.Id);
			}

			AndroidDeviceAgentPoco androidDeviceAgentPoco = null;
			AgentPoco thisAgent = null;
			AndroidDevicePoco androidDevices = null;
			return	Projections.SubQuery(
					QueryUtils.CreateCriteria<AndroidDevicePoco>(
						QueryUtils.CreateCriteria<AgentPoco>(
							QueryUtils.CreateSubQuery<AndroidDeviceAgentPoco>(() => androidDeviceAgentPoco),
							() => androidDeviceAgentPoco.Agent, () => thisAgent)
						.Add(Restrictions.EqProperty(Projections.Property(() => thisAgent.Id), subAgentIdProjection)),
						() => androidDeviceAgentPoco.AndroidDevice, () => androidDevices)
					.SetProjection(Projections.Property(() => androidDevices.PolicyCompliant)));
		}

		/// <summary>
		/// Adds no join to the outer query, because every Android column is fetched through its own
		/// subquery and needs no alias on the host query.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }
	}
}
