using System;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Miletia.Common.Logging;
using Miletia.Common.Windows.Models;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// Windows helpers: services, ports, write filters, user rights and the notification tray.
    /// </summary>
    public class UtilsWin
    {
        private const string ADMINISTRATORS_SID = "S-1-5-32-544";
        private const string DOMAIN_ADMINS_RID = "-512";
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        private static ILogger Log => Logger.GetLogger(typeof(UtilsWin));

        /// <summary>
        /// Gives the service with the given name, or null when it is not installed.
        /// </summary>
        public static ServiceController GetService(string serviceName)
        {
            return ServiceController.GetServices()
                                    .FirstOrDefault(x => string.Equals(x.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Starts the service unless it runs, and waits for it to run.
        /// </summary>
        public static void StartService(ServiceController service)
        {
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                service.Start();
            }

            service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
        }

        /// <summary>
        /// Stops the service unless it is stopped, and waits for it to stop.
        /// </summary>
        public static void StopService(ServiceController service)
        {
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
            {
                service.Stop();
            }

            service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
        }

        /// <summary>
        /// True when a TCP listener is open on the given local port.
        /// </summary>
        public static bool CheckPortIsActive(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == port);
        }

        /// <summary>
        /// Tells which write filters are installed, from their API and tool files in the system folder.
        /// </summary>
        public static WriteFiltersAvailability GetWriteFiltersAvailability()
        {
            // A 32 bits process on a 64 bits Windows sees SysWOW64 as System32; Sysnative is the real one.
            var systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
                : Environment.SystemDirectory;

            return new WriteFiltersAvailability
            {
                EwfIsAvailable = File.Exists(Path.Combine(systemFolder, "ewfapi.dll")),
                FbwfIsAvailable = File.Exists(Path.Combine(systemFolder, "fbwflib.dll")),
                UwfIsAvailable = File.Exists(Path.Combine(systemFolder, "uwfmgr.exe"))
            };
        }

        /// <summary>
        /// The account names in the local Administrators group.
        /// </summary>
        public string[] GetAdministrators()
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, ADMINISTRATORS_SID))
            {
                return group?.GetMembers().Select(x => x.SamAccountName).ToArray() ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Fills the local and domain administrator flags of the session user. A domain that cannot
        /// be reached sets DomainUnreachable and leaves IsDomainAdmin unset.
        /// </summary>
        public static void LoadUserRights(WindowsUserInfo user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.Username))
            {
                return;
            }

            try
            {
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, ADMINISTRATORS_SID))
                {
                    var members = group?.GetMembers(true).ToArray() ?? Array.Empty<Principal>();
                    user.IsLocalAdmin = members.Any(x => string.Equals(x.SamAccountName, user.Username, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to read the local administrators of " + user.User, ex);
            }

            if (user.IsLocalAccountSession)
            {
                return;
            }

            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, user.Domain))
                using (var account = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user.Username))
                {
                    user.IsDomainAdmin = account != null
                                         && account.GetAuthorizationGroups().Any(x => x.Sid != null && x.Sid.Value.EndsWith(DOMAIN_ADMINS_RID));
                }
            }
            catch (PrincipalServerDownException ex)
            {
                Log.Warn("The domain " + user.Domain + " cannot be reached", ex);
                user.DomainUnreachable = true;
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to read the domain groups of " + user.User, ex);
            }
        }

        #region Notification tray

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts the notification tray, from the agent folder, in the session of the primary user.
        /// True when it already runs there or has been started; false when no user is logged on or
        /// the start failed (the caller retries).
        /// </summary>
        public static bool TryStartNotificationTray()
        {
            var user = SessionManager.GetPrimaryUser();
            if (user == null)
            {
                Log.Info("No user session, the notification tray is not started");
                return false;
            }

            var trayName = OemConfiguration.NotificationTrayName;
            if (Process.GetProcessesByName(trayName).Any(x => x.SessionId == user.SessionId))
            {
                return true;
            }

            var folder = Path.GetDirectoryName(typeof(UtilsWin).Assembly.Location);
            var file = Path.Combine(folder, trayName + ".exe");
            if (!WTSQueryUserToken(user.SessionId, out var token))
            {
                Log.Warn("Unable to get the token of " + user, new Win32Exception(Marshal.GetLastWin32Error()));
                return false;
            }

            try
            {
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(token, file, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, folder, ref startupInfo, out var processInformation))
                {
                    Log.Warn("Unable to start " + file + " for " + user, new Win32Exception(Marshal.GetLastWin32Error()));
                    return false;
                }

                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                Log.Info("Notification tray started for " + user);
                return true;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        #endregion
    }
}
