namespace Miletia.Common.Models.Imaging
{
    /// <summary>
    /// Imaging operation over FTP.
    /// </summary>
    public enum ImageVxlMode
    {
        BACKUP,
        RESTORE
    }
}
