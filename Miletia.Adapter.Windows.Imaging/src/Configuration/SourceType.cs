namespace Miletia.Adapter.Windows.Imaging.Configuration
{
    /// <summary>
    /// Where the imaging tool fetches the image; written lower-case into imaging.xml.
    /// </summary>
    public enum SourceType
    {
        UNKNOWN,
        FTP
    }
}
