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
        NoLaunch = 4
    }
}
