namespace Miletia.Updater
{
    /// <summary>
    /// Exit code enumeration that the Updater can supply on exit.
    /// </summary>
    public enum UpdaterExitCode
    {
        /// <summary>
        /// Success.  Everything is OK.
        /// </summary>
        Success = 0,
        /// <summary>
        /// No arguments were provided.
        /// </summary>
        NoArguments = 1,
        /// <summary>
        /// A syntactically bad command line argument was provided.
        /// </summary>
        BadArgument = 2,
        /// <summary>
        /// An update failed to download.
        /// </summary>
        NoDownload = 3,
        /// <summary>
        /// Failed to launch a process.
        /// </summary>
        NoLaunch = 4,
        /// <summary>
        /// No outcome recorded yet; never returned, it is turned into Failed.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// The update failed for a reason that has no code of its own.
        /// </summary>
        Failed = 5,
        /// <summary>
        /// The command line could not be parsed.
        /// </summary>
        ArgumentError = 6,
        /// <summary>
        /// The installer could not be downloaded.
        /// </summary>
        DownloadFailed = 7,
        /// <summary>
        /// The downloaded file is not an .exe installer.
        /// </summary>
        ExeNotFound = 8,
        /// <summary>
        /// The installer has the version of the installed agent.
        /// </summary>
        SameVersion = 9,
        /// <summary>
        /// The installer is older than the installed agent.
        /// </summary>
        DowngradeVersionNotAllowed = 10,
        /// <summary>
        /// The installer could not be started.
        /// </summary>
        LaunchFailed = 11
    }
}
