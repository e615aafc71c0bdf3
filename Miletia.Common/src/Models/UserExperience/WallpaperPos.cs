namespace Miletia.Common.Models.UserExperience
{
    /// <summary>
    /// Placement of the wallpaper.
    /// </summary>
    public enum WallpaperPos
    {
        Center,
        Tile,
        Stretch,
        Fit,
        Fill
    }
}
