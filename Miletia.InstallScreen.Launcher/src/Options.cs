using CommandLine;

namespace Miletia.InstallScreen.Launcher
{
	/// <summary>
	///options
	/// </summary>
	public sealed class Options
	{
        /// <summary>
        /// path 
        /// </summary>
		[Option('p', "path", HelpText = "Directory path of assemblies.")]
		public string Path { get; set; }
        /// <summary>
        /// shadow
        /// </summary>
		[Option('s', "shadow", HelpText = "Launch as shadow.")]
		public bool Shadow { get; set; }

        /// <summary>
        /// parent's process identifier
        /// </summary>
		[Option('i', "id", HelpText = "Parent PID.")]
		public int ParentPid { get; set; }
	}
}
