/*
 * Maps plugins to wp_plugin. The row holds name and identifier columns that are required and
 * unique, descriptive text, and flags for whether the plugin is enabled and installed.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
	/// <summary>
	/// Map for PluginPoco class
	/// </summary>
	public class PluginMap: ClassMap<PluginPoco>
	{
		#region Fields
		/// <summary>
		/// suffixe name
		/// </summary>
		private const string suffixe = "plugin";
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor for PluginMap
		/// </summary>
		public PluginMap()
		{
			this.Table("wp_plugin");

			this.Id(x => x.Id);
			// Unlike PluginAgentMap, the name is unique on its own here rather than combined with
			// the version, and it may be up to 512 characters.
			this.Map(x => x.PluginName).Not.Nullable().Unique().Length(512);
			// The identifier is read and written through the StringBackedGuidUserType custom type.
			// It is separately required and unique.
			this.Map(x => x.PluginIdentifier).CustomType<StringBackedGuidUserType>().Not.Nullable().Unique();
			this.Map(x => x.Title);
			this.Map(x => x.Publisher);
			this.Map(x => x.Copyright);
			this.Map(x => x.Version);
			this.Map(x => x.Description);
			this.Map(x => x.Enabled);
			this.Map(x => x.Installed);
		}
		#endregion
	}
}
