namespace Miletia.Common.PatchManagement
{
    /// <summary>
    /// Errors of the Windows Update client; each value is the message number of its localized
    /// text (Model_0x0300....).
    /// </summary>
    public enum PatchManagementError : uint
    {
        SearchUpdatesUnavailable = 0x03000011u,
        SearchUpdatesFailed = 0x03000012u,
        CreateUpdateFailed = 0x03000020u,
        CreateUpdateProcessFailed = 0x03000021u,
        InstallUpdateNotFound = 0x03000022u
    }

    /// <summary>
    /// Reasons a scheduled update check does not run; each value is a message number like
    /// PatchManagementError's.
    /// </summary>
    public enum PatchManagementExceptionCodes : uint
    {
        ErrorWhileInitialization = 0x03000041u,
        ServiceNotRunning = 0x03000042u,
        PreviousProcessIsRunning = 0x03000043u
    }
}
