using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
	/// <summary>
	/// Map for PluginConfig object
	/// </summary>
	public class PluginConfigMap: ClassMap<PluginConfigPoco>
	{
		#region Fields
		/// <summary>
		/// suffixe name
		/// </summary>
		private const string suffixe = "plugin_config";
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor for PluginConfigMap
		/// </summary>
		public PluginConfigMap()
		{
			this.Table("wp_plugin_config");

			this.Id(x => x.Id);
			// This table has no unique constraint on PluginName.
			this.Map(x => x.PluginName).Not.Nullable();
			// A length above 4000 makes NHibernate map the column to a large text type rather than
			// a bounded string.
			this.Map(x => x.Configuration).Length(4001);
		}
		#endregion
	}
}
