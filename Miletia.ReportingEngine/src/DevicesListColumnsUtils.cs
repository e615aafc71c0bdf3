/*
 * Prunes a device-list report query of the columns the given user can no longer see. A property
 * named as a conformity template, custom field or monitoring rule column is kept only if its
 * trailing number matches the id of a column returned for that user. Properties with other names,
 * or with a null Property, stay untouched.
 */
#region Using

using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Query;

#endregion

namespace Miletia.ReportingEngine
{
	public static class DevicesListColumnsUtils
	{
		#region Public methods

		public static void CheckCurrentDevicesListReportingPoco(int currentUserId, ReportingPoco deviceListPoco)
		{
			if (deviceListPoco != null)
			{
				ReportingQuery query = deviceListPoco.Query as ReportingQuery;

				List<QueryProperty> propertyToRemove = new List<QueryProperty>();

				// Matches are collected first and removed in a second pass. Properties whose
				// Property is null are never examined.
				foreach (QueryProperty property in query.Properties.FindAll(x => x.Property != null))
				{
					if (property.Property.StartsWith("ConformityTemplate"))
					{
						// A null column list counts as "not visible", so the column is dropped.
						// Matching needs the whole trailing number to equal the id, so id 1 does not match 11.
						if (QueryBuilderConformity.ConformityColumns.GetData(currentUserId, true)?.Exists(x => EndsWithId(property.Property, x.Id.ToString())) != true)
						{
							propertyToRemove.Add(property);
						}
					}
					else if (property.Property.StartsWith("CustomField"))
					{
						if (QueryBuilderCustomField.CustomFieldColumns.GetData(currentUserId, true)?.Exists(x => EndsWithId(property.Property, x.Id.ToString())) != true)
						{
							propertyToRemove.Add(property);
						}
					}
					else if (property.Property.StartsWith("MonitoringRuleDetails"))
					{
						if (QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns.GetData(currentUserId, true)?.Exists(x => EndsWithId(property.Property, x.Id.ToString())) != true)
						{
							propertyToRemove.Add(property);
						}
					}
				}

				foreach (var p in propertyToRemove)
				{
					query.Properties.Remove(p);
				}
			}
		}

		#endregion

		private static bool EndsWithId(string property, string id)
		{
			if (!property.EndsWith(id))
			{
				return false;
			}
			// This is the index of the character just before the id. For "CustomField11" and id
			// "1" it is 11, which holds '1', so the match is rejected; for "CustomField1" it is
			// 10, which holds 'd', so it succeeds. A negative index means the whole string is the
			// id.
			int before = property.Length - id.Length - 1;
			return before < 0 || !char.IsDigit(property[before]);
		}
	}
}
