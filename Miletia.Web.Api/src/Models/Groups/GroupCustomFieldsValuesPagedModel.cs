using System;
using System.Collections.Generic;

namespace Miletia.Web.Api.Models.Groups
{
	[Serializable]
	public class GroupCustomFieldsValuesPagedModel
	{
		public int TotalCount { get; set; }
		public int Page { get; set; }
		public int PageSize { get; set; }
		public List<GroupCustomFieldsValuesModel> Data { get; set; }
	}

	[Serializable]
	public class GroupCustomFieldsValuesModel
	{
		public int GroupId { get; set; }
		public string GroupName { get; set; }
		public int? ParentId { get; set; }
		public List<CustomFieldValueModel> CustomFields { get; set; }
		public int AgentCount { get; set; }
	}

	[Serializable]
	public class CustomFieldValueModel
	{
		public string FieldName { get; set; }
		public string Value { get; set; }
	}
}
