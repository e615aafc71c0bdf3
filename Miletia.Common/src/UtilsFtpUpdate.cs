using System.Diagnostics;
using System.Linq;

namespace Miletia.Common
{
    /// <summary>
    /// Helpers around the agent update process.
    /// </summary>
    public static class UtilsFtpUpdate
    {
        /// <summary>
        /// Kills the update processes still running under that name (a name with or without
        /// ".exe"), other than the calling process; with waitForExit, returns once they ended.
        /// </summary>
        public static void KillPreviousUpdate(string processName, bool waitForExit)
        {
            var name = processName.EndsWith(".exe") ? processName.Substring(0, processName.Length - 4) : processName;
            var currentId = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcessesByName(name).Where(x => x.Id != currentId))
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
            }
        }
    }
}
