using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Miletia.Tools.AgentRestarter
{
    /// <summary>
    /// Maps every running process id to its parent process id, taken at one instant: a Toolhelp
    /// snapshot on Windows, /proc elsewhere.
    /// </summary>
    internal static class ProcessSnapshot
    {
        private const UInt32 TH32CS_SNAPPROCESS = 0x00000002;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public UInt32 dwSize;
            public UInt32 cntUsage;
            public UInt32 th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public UInt32 th32ModuleID;
            public UInt32 cntThreads;
            public UInt32 th32ParentProcessID;
            public Int32 pcPriClassBase;
            public UInt32 dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public String szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(UInt32 dwFlags, UInt32 th32ProcessID);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Boolean Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Boolean Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean CloseHandle(IntPtr hObject);

        public static Dictionary<Int32, Int32> GetParents()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? GetWindowsParents() : GetProcParents();
        }

        private static Dictionary<Int32, Int32> GetWindowsParents()
        {
            Dictionary<Int32, Int32> parents = new Dictionary<Int32, Int32>();
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snapshot == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                PROCESSENTRY32 entry = new PROCESSENTRY32 { dwSize = (UInt32)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                for (Boolean found = Process32FirstW(snapshot, ref entry); found; found = Process32NextW(snapshot, ref entry))
                    parents[(Int32)entry.th32ProcessID] = (Int32)entry.th32ParentProcessID;
            }
            finally { CloseHandle(snapshot); }
            return parents;
        }

        private static Dictionary<Int32, Int32> GetProcParents()
        {
            Dictionary<Int32, Int32> parents = new Dictionary<Int32, Int32>();
            foreach (String directory in Directory.GetDirectories("/proc"))
            {
                if (!Int32.TryParse(Path.GetFileName(directory), out Int32 pid)) continue;
                String stat;
                // A process that exits during the walk has no stat file any more and is left out.
                try { stat = File.ReadAllText(Path.Combine(directory, "stat")); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so the fields
                // are read after its last ')'.
                String[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                parents[pid] = Int32.Parse(fields[1]);
            }
            return parents;
        }
    }
}
