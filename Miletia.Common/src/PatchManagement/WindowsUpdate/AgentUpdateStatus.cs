using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines the current status of an update
    /// </summary>    

    [Serializable]
    public enum AgentUpdateStatus
    {
        /// <summary>
        /// The installation of the updated has failed.
        /// </summary>
        InstallationError = -4,

        /// <summary>
        /// The download of the update has failed.
        /// </summary>
        DownloadError = -3,

        /// <summary>
        /// The user's license agreement for that update has not been accepted.
        /// </summary>
        NeedEULA = -2,

        /// <summary>
        /// An error other than download error or installation error occurred.
        /// </summary>            
        Error = -1,

        /// <summary>
        /// The update has not been downloaded or installed.
        /// </summary>
        Found = 0,

        /// <summary>
        /// The license agreement for the update has been accepted, and the update can be installed.
        /// </summary>
        InstallationAllowed = 1,

        /// <summary>
        /// The update is being downloaded.
        /// </summary>
        Downloading = 2,

        /// <summary>
        /// The update has been downloaded and is ready to be installed.
        /// </summary>
        Downloaded = 3,

        /// <summary>
        /// The update is being installed.
        /// </summary>
        Installing = 4,

        /// <summary>
        /// The update is installed.
        /// </summary>
        Installed = 5,

        // Names the agent's installer and the server use for the statuses above; same values.
        InstallError = InstallationError,
        InstallationFailed = InstallationError,
        CloudErrorDeclined = InstallationError,
        CloudErrorRetry = DownloadError,
        NotInstalled_EulaNotAccepted = NeedEULA,
        InternalError = Error,
        InstallationNotAllowed = Error,
        NotInstalled = Found,
        NotInstalled_WillBeInstalled = InstallationAllowed,
        Ready = Downloaded,
        Failed = InstallationError,
        EulaNotAccepted = NeedEULA,
        Available = Found,
        New = Found,
        Waiting = InstallationAllowed,

        // Server-side states the agent statuses above do not cover.
        Blocked = 6,
        Timeout = 7,
        Pending = 8,
        Booted = 9,
        NotApplicable = 10
    }
}
