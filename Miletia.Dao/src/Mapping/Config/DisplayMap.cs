using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
	/// <summary>
	///     The display map.
	/// </summary>
    internal sealed class DisplayMap : ClassMap<DisplayPoco>
	{
		#region Private Consts

		/// <summary>
		///     The suffixe.
		/// </summary>
		private const string suffixe = "display";

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DisplayMap"/> class.
		///     Construct for DisplayMap
		/// </summary>
		public DisplayMap()
		{
			// This table stores display settings for height, width, frequency, colour and extend
			// mode, one row per entity.
			this.Table("wp_display");

			// The Id uses the default generator.
			this.Id(x => x.Id);
			this.Map(p => p.Height);
			this.Map(p => p.Width);
			this.Map(p => p.Frequency);
			this.Map(p => p.Color);
			this.Map(p => p.ExtendType);
		}

		#endregion
	}
}
