/*
 * Builds the option list for a custom-field selector and gives each field type a localised label.
 * GetCustomFieldsFilter reads every custom field through the DAO and keeps those not removed and
 * in the user's scope. It turns each kept field into a select item whose option group is the label
 * from GetCustomFieldTypeText.
 */
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Wizard;
using FieldType = Miletia.Manager.Common.Domain.Inventory.CustomField.CustomFieldType;

namespace Miletia.Common.Manager
{
	public class CustomFieldsControllerUtils
	{
		public const string CustomFieldName = "CustomFieldName";
		public const string CustomFieldType = "CustomFieldType";
		public const string Description = "Description";

		public const string CustomFieldFilterName = "Id";
		public const string CustomFieldValue = "Value";

		public static IList<SelectListWizardItem> GetCustomFieldsFilter(IDaoContext context, UserPoco User, int selectedValue = 0)
		{
			var list = new List<SelectListWizardItem>();

			var daoCustomField = context.Create<DaoCustomField>();
			// Scope is checked per field with the same DAO instance, and the filtered fields are
			// materialised with ToList before any item is built.
			foreach (var customFieldPoco in daoCustomField.GetAll().Where(x => !x.Removed && ScopeUtils.IsCustomFieldInScope(x.Id, User, daoCustomField)).ToList())
			{
				// An item is selected when its Id equals selectedValue; with selectedValue 0 the
				// first item added is selected instead, because list.Count is still 0 then. For
				// example, selectedValue 0 over fields 4 and 9 selects 4 only.
				var item = new SelectListWizardItem
				                 {
									 Description = customFieldPoco.Description,
				                 	Text = customFieldPoco.CustomFieldName,
				                 	Selected = selectedValue == customFieldPoco.Id || (list.Count == 0 && selectedValue == 0),
				                 	OptGroup = new SelectListWizardItem
				                 	           	{
				                 	           		Text = GetCustomFieldTypeText(customFieldPoco.CustomFieldType)
				                 	           	},
				                 	Value = customFieldPoco.Id.ToString()
				                 };

				list.Add(item);
			}

			return list;
		}

		/// <summary>
		/// Maps a field type to its localised label; a type with no case here throws
		/// ArgumentOutOfRangeException, which also aborts GetCustomFieldsFilter for the whole list.
		/// </summary>
		public static string GetCustomFieldTypeText(FieldType customType)
		{
			switch (customType)
			{
				case FieldType.File:
					return Localization.Instance["GeneralConfiguration_Deploy_File"];
				case FieldType.Date:
					return Localization.Instance["Common_Date"];
				case FieldType.Text:
					return Localization.Instance["Common_Text"];
				case FieldType.Number:
					return Localization.Instance["Common_Numeric"];
				case FieldType.Bool:
					// Bool has no single label, so it is joined from two entries, e.g.
					// "True/False".
					return Localization.Instance["Common_True"] + "/" + Localization.Instance["Common_False"];
				case FieldType.Email:
					return Localization.Instance["Common_Email"];
				default:
					throw new System.ArgumentOutOfRangeException("customType", customType, "Unknown CustomFieldType");
			}
		}
	}
}
