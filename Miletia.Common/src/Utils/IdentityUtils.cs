using System;
using System.Diagnostics;
using System.Security.Principal;
using Miletia.Common.NativeModels;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Runs processes as the user owning another process (Windows only).
    /// </summary>
    public static class IdentityUtils
    {
        public static IntPtr GetAccessToken(Process process)
        {
            return process.GetToken();
        }

        /// <summary>
        /// Name of the user owning the process, as DOMAIN\user.
        /// </summary>
        public static string GetUser(Process process)
        {
            var token = process.GetToken();
            try
            {
                using (var identity = new WindowsIdentity(token))
                {
                    return identity.Name;
                }
            }
            finally
            {
                token.SafeCloseHandle();
            }
        }

        /// <summary>
        /// Starts the process as the token's user; the caller keeps the token.
        /// </summary>
        public static Process StartProcess(IntPtr accessToken, ProcessStartInfo startInfo, out IntPtr processHandle)
        {
            var process = WinApiUtils.StartProcessFromProcessToken(accessToken, startInfo);
            processHandle = process.Handle;
            return process;
        }
    }
}
