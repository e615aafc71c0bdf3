using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for ScreenSaver object
    /// </summary>
    internal sealed class ScreenSaverMap: ClassMap<ScreenSaverPoco>
    {
        #region Fields
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "screensaver";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor 
        /// </summary>
        public ScreenSaverMap()
        {
            // Only a name is stored for each screen saver.
            this.Table("wp_screensaver");

            // The Id uses the default generator.
            this.Id(x => x.Id);
            this.Map(x => x.Name);

        }
        #endregion
    }
}
