/*
 * Exposes each custom field of the current user as a report column whose value SQL computes per
 * agent row. InitializeProperties reads the user's field definitions from the shared static cache
 * and registers a column Property plus a projection under a "CustomField<id>" key. GetProperty
 * later hands that projection back by key. Each projection takes the agent's own value for the
 * field and, if there is none, the value set on one of the agent's seven group levels. MySQL gets
 * an inlined subquery with both ids as parameters; other dialects get the T-SQL text with the
 * field id formatted in.
 */
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Common.Manager.CustomField;
using Miletia.Dao.Dialect;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Miletia.ReportingEngine.Builders
{
	/// <summary>
	/// The query builder for custom fields.
	/// </summary>
	public class QueryBuilderCustomField : QueryBuilder<CustomFieldPoco>
	{
		private const string CustomFieldValue = @"SELECT TOP (1) (CASE WHEN (SELECT TOP (1) cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_agent a ON cfv.Agent_id = a.Id WHERE cfv.Type = 'CustomFieldAgentPoco' AND cf.Id = {0} AND a.Id = @AgentId) IS NULL THEN (SELECT TOP (1) cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_group_manual grp ON cfv.Group_id = grp.Group_id WHERE cfv.Type = 'CustomFieldGroupPoco' AND cf.Id = {0} AND (grp.Group_id = gl1.Group_id OR grp.Group_id = gl2.Group_id OR grp.Group_id = gl3.Group_id OR grp.Group_id = gl4.Group_id OR grp.Group_id = gl5.Group_id OR grp.Group_id = gl6.Group_id OR grp.Group_id = gl7.Group_id) ORDER BY grp.Level DESC) ELSE (SELECT TOP (1) cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_agent a ON cfv.Agent_id = a.Id WHERE cfv.Type = 'CustomFieldAgentPoco' AND cf.Id = {0} AND a.Id = @AgentId) END) FROM wp_agent a2 LEFT JOIN wp_group_manual gl1 ON a2.GroupLevel1_id = gl1.Group_id LEFT JOIN wp_group_manual gl2 ON a2.GroupLevel2_id = gl2.Group_id LEFT JOIN wp_group_manual gl3 ON a2.GroupLevel3_id = gl3.Group_id LEFT JOIN wp_group_manual gl4 ON a2.GroupLevel4_id = gl4.Group_id LEFT JOIN wp_group_manual gl5 ON a2.GroupLevel5_id = gl5.Group_id LEFT JOIN wp_group_manual gl6 ON a2.GroupLevel6_id = gl6.Group_id LEFT JOIN wp_group_manual gl7 ON a2.GroupLevel7_id = gl7.Group_id WHERE a2.Id = @AgentId";
		/// <summary>
		/// CustomFieldValue for MySQL, inlined as a scalar subquery: LIMIT 1 in place of TOP (1),
		/// ?1 the agent id and ?2 the custom field id.
		/// </summary>
		private const string CustomFieldValueMySql = @"(SELECT (CASE WHEN (SELECT cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_agent a ON cfv.Agent_id = a.Id WHERE cfv.Type = 'CustomFieldAgentPoco' AND cf.Id = ?2 AND a.Id = ?1 LIMIT 1) IS NULL THEN (SELECT cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_group_manual grp ON cfv.Group_id = grp.Group_id WHERE cfv.Type = 'CustomFieldGroupPoco' AND cf.Id = ?2 AND (grp.Group_id = gl1.Group_id OR grp.Group_id = gl2.Group_id OR grp.Group_id = gl3.Group_id OR grp.Group_id = gl4.Group_id OR grp.Group_id = gl5.Group_id OR grp.Group_id = gl6.Group_id OR grp.Group_id = gl7.Group_id) ORDER BY grp.Level DESC LIMIT 1) ELSE (SELECT cfv.Value FROM wp_custom_field_values cfv INNER JOIN wp_custom_field cf ON cfv.CustomField_id = cf.Id INNER JOIN wp_agent a ON cfv.Agent_id = a.Id WHERE cfv.Type = 'CustomFieldAgentPoco' AND cf.Id = ?2 AND a.Id = ?1 LIMIT 1) END) FROM wp_agent a2 LEFT JOIN wp_group_manual gl1 ON a2.GroupLevel1_id = gl1.Group_id LEFT JOIN wp_group_manual gl2 ON a2.GroupLevel2_id = gl2.Group_id LEFT JOIN wp_group_manual gl3 ON a2.GroupLevel3_id = gl3.Group_id LEFT JOIN wp_group_manual gl4 ON a2.GroupLevel4_id = gl4.Group_id LEFT JOIN wp_group_manual gl5 ON a2.GroupLevel5_id = gl5.Group_id LEFT JOIN wp_group_manual gl6 ON a2.GroupLevel6_id = gl6.Group_id LEFT JOIN wp_group_manual gl7 ON a2.GroupLevel7_id = gl7.Group_id WHERE a2.Id = ?1 LIMIT 1)";

		/// <summary>
		/// Keyed by "CustomField&lt;id&gt;" and read by GetProperty. An entry is added only
		/// together with the devicesListProperties entry.
		/// </summary>
		private readonly Dictionary<string, IProjection> _extendedProjections = new Dictionary<string, IProjection>();
		/// <summary>
		/// Maps each "CustomField&lt;id&gt;" key to its field id. It is cleared at the start of
		/// every InitializeProperties run.
		/// </summary>
		private readonly IDictionary<string, int> _customFields =
			new Dictionary<string, int>();

		/// <summary>
		/// Static, so one cache serves all instances; the rows for a user are fetched with
		/// GetData(currentUserId).
		/// </summary>
		public static readonly CustomFieldColumnsCache CustomFieldColumns= new CustomFieldColumnsCache();
		
	 	/// <summary>
		/// Creates a new instance of <see cref="QueryBuilderCustomField"/> from the given <see cref="ISession"/>. This
		/// query builder instance will only create the root object.
		/// This root object is responsible for the projection(s). Using a query builder without projection(s) does 
		/// not make sense and should not be supported.
		/// <param name="userId">Id of the user who is logged</param>
		/// </summary>
		/// <param name="session">The session.</param>
		public QueryBuilderCustomField(ISession session, int userId) : base(session, null, userId)
		{
			
		 }

		protected override void InitializeSubBuilders()
		{
		}

		protected override void InitializeProperties()
		{
			// With no positive user id no columns are registered, so GetProperty returns null for
			// every name.
			if (this.currentUserId <= 0)
			{
				return;
			}
			//generate properties
			_customFields.Clear();
			// Null rows from the cache are skipped.
			foreach (var data in CustomFieldColumns.GetData(this.currentUserId))
			{
				if (data != null)
				{
					var property = GetProperty(data);
					// Example: a field with id 12 becomes the key "CustomField12".
					var customField = string.Format("{0}{1}", "CustomField", data.Id);
					// The column Property and its projection are added together, so a key already
					// present gets neither again, and the Add on _extendedProjections does not
					// throw on a duplicate.
					if(!devicesListProperties.ContainsKey(() => string.Format("{0}", customField)))
					{
						devicesListProperties.Add(() => string.Format("{0}", customField), property);
						// The projection is built with AgentPoco as root type, so it reads
						// rootPoco.Id as the agent id.
						_extendedProjections.Add(customField.ToString(), GetCustomFieldProjection<AgentPoco>(customField, data.Id));
					}
					if (!_customFields.ContainsKey(customField))
					{
						_customFields.Add(customField, data.Id);
					}
				}
			}
		}

		/// <summary>
		/// Names that InitializeProperties did not register give null.
		/// </summary>
		protected override IProjection GetProperty<T>(string projection)
		{
			if(!_extendedProjections.ContainsKey(projection))
			{
				return null;
			}
			return _extendedProjections[projection];
		}

		/// <summary>
		/// Integer fields are typed int and are the only ones marked as interval filters. Boolean
		/// fields are typed bool. Text, blob, date and unknown types are all typed string.
		/// </summary>
		private Property GetProperty(CustomFieldColumnData data)
		{
			switch (data.CustomFieldType)
			{
				case CustomFieldType.CUSTOM_TEXT: // also CUSTOM_CHAR: same stored value
					return new Property(typeof(string), true, data.CustomFieldName);
				case CustomFieldType.CUSTOM_BLOB: return new Property(typeof(string), true, data.CustomFieldName);
				case CustomFieldType.CUSTOM_INTEGER: return new Property(typeof(int), true, data.CustomFieldName) { CanBeIntervalFilter = true };
				case CustomFieldType.CUSTOM_BOOLEAN: return new Property(typeof(bool), true, data.CustomFieldName);
				case CustomFieldType.CUSTOM_DATE: return new Property(typeof(string), true, data.CustomFieldName);
				default: return new Property(typeof(string), true, data.CustomFieldName);
			}
		}

		private IProjection GetCustomFieldProjection<T>(string customFieldName, int customFieldId)
		{
			AgentPoco agent = null;
			IProjection[] parameters;

			// Root query on agents: the agent id comes from the root object.
			if (typeof(T) == typeof(AgentPoco))
			{
				parameters = new[]
				{
					Projections.Property(
						() => rootPoco.Id
					)
				};
			}
			else
			{
				// Any other root type reads the id through the agent alias.
				parameters = new[]
				{
					Projections.Property(
						() => agent.Id
					)
				};
			}
			// On MySQL the SELECT is inlined as a scalar subquery, as the agent builder's columns are,
			// with the field id as a second parameter.
			if (DialectExtensions.IsMySqlDialect)
			{
				// ?1 takes the agent id and ?2 the field id as a constant.
				return this.CreateSqlFunction<string>(CustomFieldValueMySql, parameters[0], Projections.Constant(customFieldId));
			}
			// The field id is formatted into every {0}, so only the agent id stays a runtime
			// parameter.
			string getCustomFieldValue = string.Format(CustomFieldValue, customFieldId);
			return this.CreateSqlFunction<string>(
				this.CreateSqlFunction<string>(
					customFieldName,
					getCustomFieldValue,
					new[] {"@AgentId varchar(max)"}
				),
				parameters
			);
		}
		
		/// <summary>
		/// No join is needed because the SQL subqueries do their own joins.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
			
		}
	}
}
