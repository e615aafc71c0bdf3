using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Miletia.Tools.AgentRestarter
{
    /// <summary>
    /// Reads the checkpoint and wait hint that ServiceController does not expose, from the
    /// service control manager.
    /// </summary>
    internal static class ServiceStatusReader
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public UInt32 dwServiceType;
            public UInt32 dwCurrentState;
            public UInt32 dwControlsAccepted;
            public UInt32 dwWin32ExitCode;
            public UInt32 dwServiceSpecificExitCode;
            public UInt32 dwCheckPoint;
            public UInt32 dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern Boolean QueryServiceStatus(SafeHandle hService, out SERVICE_STATUS lpServiceStatus);

        public static ServiceProgress Get(ServiceController service)
        {
            if (!QueryServiceStatus(service.ServiceHandle, out SERVICE_STATUS status))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return new ServiceProgress { CheckPoint = status.dwCheckPoint, WaitHint = status.dwWaitHint };
        }
    }
}
