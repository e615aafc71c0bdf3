using CommandLine;

namespace Miletia.Tools.SetWallpaper
{
    /// <summary>
    /// Options for the application
    /// </summary>
    [Verb("apply", HelpText="Apply the wallpaper already set")]
    public class ApplyOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether to launch a debugger on startup
        /// </summary>
        /// <value>
        ///   <c>true</c> to launch the .Net debugger on startup; otherwise, <c>false</c>.
        /// </value>
        [Option("debug", HelpText = "Launch a debugger", Hidden = true, Default = false)]
        public bool Debug { get; set; }
    }
}
