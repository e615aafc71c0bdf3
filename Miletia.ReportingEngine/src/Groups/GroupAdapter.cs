using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.ReportingEngine.Query.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Miletia.ReportingEngine.Groups
{
	public class GroupAdapter
	{
		private static readonly object _resolvedTypesLocker = new object();
		private static readonly IDictionary<string, Type> _resolvedTypes = new Dictionary<string, Type>();

		/// <summary>
		/// Extracts the group filters from the given array of group filter attributes.
		/// </summary>
		/// <param name="jsonFilters">The serialized array of group filter attributes.</param>
		/// <returns>Returns an array of <see cref="GroupFilter"/> or null if there are no group filter attributes.</returns>
		public GroupFilter[] ExtractGroupFilters(string[] jsonFilters)
		{
			GroupFilter[] groupFilters = null;

			if (jsonFilters != null && jsonFilters.Length > 0)
			{
				// Each non-blank entry is parsed as a whole array of filters, and each parse
				// replaces the previous result, so only the last non-blank entry takes effect.
				// Null is returned when every entry is blank.
				foreach (var jsonFilter in jsonFilters)
				{
					if (!string.IsNullOrWhiteSpace(jsonFilter))
					{
						// Raw CR and LF characters are turned into JSON escape sequences so that a
						// multi-line value inside a string literal can still be read by the
						// serializer.
						string escapedJsonFilter = jsonFilter;
						escapedJsonFilter = escapedJsonFilter.Replace("\r", "\\r");
						escapedJsonFilter = escapedJsonFilter.Replace("\n", "\\n");
						DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GroupFilter[]));
						MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(escapedJsonFilter));
						groupFilters = serializer.ReadObject(stream) as GroupFilter[];
					}
				}
			}
			return groupFilters;
		}

		/// <summary>
		/// Extracts a query filter for the AgentPoco based on the given group filters.
		/// </summary>
		/// <param name="daoGroup">The <see cref="DaoGroup"/> instance.</param>
		/// <param name="groupFilters">The given group filter arrays.</param>
		/// <returns>Returns a <see cref="IQueryFilter"/> instance or null if group filters is null.</returns>
		public IQueryFilter ExtractQueryFilter(DaoGroup daoGroup, GroupFilter[] groupFilters)
		{
			IQueryFilter queryFilter = null;
			if (groupFilters != null)
			{
				foreach (var groupFilter in groupFilters)
				{

					IQueryFilter filter = null;
					if (groupFilter.Property != null)
					{
						// when with own name/value pairs then those pairs has priority and use them
						object value = groupFilter.Value;
						// The type name comes from the request. When it does not resolve, or names
						// a string, the raw string value is used unchanged.
						var type = FindType(groupFilter.Type);
						if (type != null && type != typeof(string))
						{
							if (type.IsEnum)
								value = Enum.Parse(type, groupFilter.Value);
							else
							{
								// Non-enum value types are converted through their public static
								// Parse(string). A type without one keeps the string, and a
								// failing Parse surfaces as a TargetInvocationException.
								var parse = type.GetMethod("Parse",
									BindingFlags.Static | BindingFlags.Public,
									null,
									new Type[]
									{
										typeof(string)
									},
									null);

								if (parse != null)
									value = parse.Invoke(null, new object[] { groupFilter.Value });
							}
						}

						filter = new QueryValueFilter()
						{
							Property = groupFilter.Property,
							Value = value,
							GroupFilter = true
						};
					}
					else
					{
						// finding the group of the reporting request group filter
						var group = daoGroup.Get(groupFilter.GroupId);

						// Group id 0 with no stored group means devices with no group. Any other
						// missing id is rejected with an ArgumentException.
						if (group == null && groupFilter.GroupId == 0)
						{
							filter = ExtractNoGroupFilter();
						}
						else if (group == null)
						{
							throw new ArgumentException(string.Format("Group {0} does not exist.", groupFilter.GroupId), "groupFilters");
						}
						else
						{
							filter = ExtractGroupFilter(group);
						}
					}
					if (queryFilter == null)
					{
						queryFilter = filter;
					}
					else
					{
						// Filters are chained left-deep, so three filters give ((f1 AND f2) AND
						// f3).
						queryFilter = new QueryFilterAnd()
						{
							Left = queryFilter,
							Right = filter,
							// this filter is group filter and therefore has to be removed when the max result is exceeded
							GroupFilter = true,
						};
					}
				}
			}
			return queryFilter;
		}

		private Type FindType(string typeName)
		{
			if (string.IsNullOrWhiteSpace(typeName))
				return null;

			// The cache is shared by all instances and threads, so lookup, resolution and insert
			// all happen under one lock. Failed lookups are not cached and are tried again each
			// time.
			lock (_resolvedTypesLocker)
			{
				Type type;
				if (_resolvedTypes.TryGetValue(typeName, out type))
					return type;

				// Attempt to load the indicated Type
				type = Type.GetType(typeName,
					// Use default assembly loader
					assemblyName => null,
					// Resolve the type from the given assembly
					TypeResolver);

				// Filter values are plain property values: only value types (enums, numbers, dates, ...) and strings apply
				if (type != null && !type.IsValueType && type != typeof(string))
					type = null;

				if (type != null
					&& !_resolvedTypes.ContainsKey(typeName))
				{
					_resolvedTypes.Add(typeName, type);
				}
				return type;
			}
		}

		/// <summary>
		/// The assembly part of the name is ignored; the first loaded assembly that defines the
		/// type name wins. The ignoreCase argument is not used, and the match is always
		/// case-sensitive.
		/// </summary>
		private Type TypeResolver(Assembly assembly, string typeName, bool ignoreCase)
		{
			return AppDomain.CurrentDomain.GetAssemblies()
				.Select(x => x.GetType(typeName, throwOnError: false, ignoreCase: false))
				.FirstOrDefault(x => x != null);
		}

		/// <summary>
		/// Extracts a query filter for no group.
		/// </summary>
		/// <returns>Returns <see cref="IQueryFilter"/>.</returns>
		public IQueryFilter ExtractNoGroupFilter()
		{
			// A null value on "Group" selects agents whose group is not set.
			return new QueryValueFilter
			{
				Property = "Group",
				Value = null,
			};
		}

		/// <summary>
		/// Extracts the query filter from the given AgentPoco group hierarchy. This in fact means groups from level 1-7.
		/// </summary>
		/// <param name="group">The AgentPoco group of the agents to filter for.</param>
		/// <param name="filterAnd">Logical AND if true. OR if false.</param>
		/// <returns>Returns a <see cref="IQueryFilter"/> instance if groupId is not null; otherwise null.</returns>
		public IQueryFilter ExtractGroupFilter(Group group, bool filterAnd = true)
		{
			// With a manual group of depth d, at most min(d, 7) level filters are built. The chain
			// is walked from the root, so level 1 is the topmost ancestor.
			IQueryFilter groupFilter = null;

			// until we get to the manual level
			while (group != null && !(group is GroupManual))
			{
				// it is a automatic group -> take the parent group
				if (group is GroupAuto)
					group = (group as GroupAuto).Parent;
			}
			if (group != null)
			{
				IList<GroupManual> groups = new List<GroupManual>();
				// store the groups from lowest to highest level as columns
				for (GroupManual g = group as GroupManual; g != null; g = g.Parent)
				{
					// Inserting at index 0 while walking up the parents leaves the list
					// root-first. For example, child 12 under parent 5 gives [5, 12], which
					// becomes GroupLevel1.Id = "5" and GroupLevel2.Id = "12".
					groups.Insert(0, g);
				}

				// create the query for the group filters
				for (int i = 0; i < 7 && i < groups.Count; i++)
				{
					IQueryFilter filter = new QueryValueFilter
					{
						Property = string.Format("Groups.GroupLevel{0}.Id", i + 1),
						Value = string.Format("{0}", groups[i].Id)
					};
					if (filterAnd)
					{
						// create hierarchy of AND statements
						groupFilter = (groupFilter == null)
							? filter
							: new QueryFilterAnd()
							{
								Left = groupFilter,
								Right = filter,
							};
					}
					else
					{
						// create hierarchy of OR statements
						groupFilter = (groupFilter == null)
							? filter
							: new QueryFilterOr()
							{
								Left = groupFilter,
								Right = filter,
							};
					}
				}
			}
			return groupFilter;
		}
	}
}
