namespace Miletia.Common.Utils
{
    /// <summary>
    /// Message numbers thrown with <see cref="LocalizedException"/>.
    /// </summary>
    public enum LocalizedExceptionEnum
    {
        /// <summary>Download of {0} failed; next number of the download range (0x102001 to 0x102003 are used by the downloaders).</summary>
        DownloadFailure = 0x102004
    }
}
