namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Action of an FTP update command.
    /// </summary>
    public enum FtpUpdateAction
    {
        Free,
        Check,
        CheckUpdate,
        TestConnection,
        StartUpdate,
        ForceUpdate,
        UpdateFile,
        Remove
    }
}
