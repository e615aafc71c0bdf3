/*
 * Serializable description of one Windows Update category: its identifier, name, description,
 * category type and culture.
 */
using System;
using System.Globalization;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class Category
	{
		// Public properties

		public Guid Identifier { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public CategoryType Type { get; set; }
		public CultureInfo Culture { get; set; }
	}
}
