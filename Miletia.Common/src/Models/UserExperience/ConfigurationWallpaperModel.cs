using System;

namespace Miletia.Common.Models.UserExperience
{
    /// <summary>
    /// Wallpaper image to set and where to place it.
    /// </summary>
    [Serializable]
    public class ConfigurationWallpaperModel : ModelTransfer
    {

        public WallpaperPos Position { get; set; }
    }
}
