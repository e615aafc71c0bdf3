namespace Miletia.Common.Models.Imaging
{
    /// <summary>
    /// Imaging operation.
    /// </summary>
    public enum ImageMode
    {
        BACKUP,
        RESTORE,
        VERIFY,
        CLONE,
        RESET,
        Download,
        AutomaticUnstitch
    }
}
