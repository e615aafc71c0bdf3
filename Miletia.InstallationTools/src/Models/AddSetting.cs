/*
 * Backup appSettings add entry; Value is null when the element has none.
 */
namespace Miletia.InstallationTools.Models
{
	public class AddSetting : Setting
	{
		/// <summary>
		/// Value associated to the <see cref="Setting.Key"/> in the final configuration file
		/// </summary>
		public string Value { get; set; }
	}
}
