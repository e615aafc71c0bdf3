using System.Diagnostics;

namespace Miletia.InstallScreen.Launcher
{
    public static class ProcessUtils
    {
        private static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            string indexedProcessName = ObtainProcessName(processName, pid);
            var p = new PerformanceCounter("Process", "ID Process", indexedProcessName);
            p.NextValue();
            return indexedProcessName;
        }


        /// <summary>
        /// This finds the performance-counter instance name for pid among processes with the same
        /// name. It tries name, then name_pid, then name#1 to name#4, and ignores counter errors.
        /// If nothing matches, it returns the plain name.
        /// </summary>
        private static string ObtainProcessName(string name, int pid)
        {
            var isFound = true;
            var index = 0;
            string indexedProcessName = null;
            var indexLimit = 4;
            //Find an indexed process name with the same process ID
            while (isFound)
            {
                indexedProcessName = name; //firt entries
                if (index > indexLimit)
                    break;
                if (index == 1)
                    indexedProcessName = string.Format("{0}_{1}", name, pid); //second entries
                else if (index > 1)
                    indexedProcessName = string.Format("{0}#{1}", name, index - 1); //more entries
                try
                {
                    var p = new PerformanceCounter("Process", "ID Process", indexedProcessName);
                    if (pid == (int)p.NextValue())
                    {
                        isFound = false; //loop end here!!
                    }
                }
                catch
                {
                }
                index += 1;
            }
            return indexedProcessName;
        }

        /// <summary>
        /// The Creating Process ID counter gives the parent PID. GetProcessById throws if that
        /// parent is no longer running.
        /// </summary>
        private static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            var p = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            return Process.GetProcessById((int)p.NextValue());
        }

        public static Process Parent(Process process)
        {
            var indexedName = ObtainProcessName(process.ProcessName, process.Id);
            return FindPidFromIndexedProcessName(indexedName);
        }


    }
}
