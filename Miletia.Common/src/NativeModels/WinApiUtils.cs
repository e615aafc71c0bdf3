using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Miletia.Common.Utils;

namespace Miletia.Common.NativeModels
{
    /// <summary>
    /// Static helpers over Win32 token, environment-block and console calls; failures surface as
    /// Win32Exception or CustomException carrying the HRESULT.
    /// </summary>
    public static class WinApiUtils
    {
		private const string PROV_DEBUG_CONSOLE = "PROV_DEBUG_CONSOLE";
        private const int NORMAL_PRIORITY_CLASS = 0x00000020;
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int MAXIMUM_ALLOWED = 0x02000000;
		private const int ATTACH_PARENT_PROCESS = -1;

        #region entries
        [DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);
        
        [DllImport("advapi32", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr processToken);

		[DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
		private static extern bool DuplicateTokenEx(IntPtr token, uint desiredAccess, ref SECURITY_ATTRIBUTES threadAttributes, IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr handle, bool inherit);

        [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr handle, string applicationName, string commandLine, ref SECURITY_ATTRIBUTES processAttributes, ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

		[DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
		private static extern bool AttachConsole(int dwProcessId);

		[DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
		private static extern bool AllocConsole();
        #endregion

        #region methods

        /// <summary>
        /// A zero handle is treated as already closed, so callers can close unconditionally in a
        /// finally block; a failed close throws with the last Win32 error.
        /// </summary>
        public static void SafeCloseHandle(this IntPtr handle)
        {
            if (handle == IntPtr.Zero || WinApiUtils.CloseHandle(handle))
            {
                return;
            }
            else
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Returns a raw token handle that the caller owns and must close; a zero handle is
        /// rejected before the native call.
        /// </summary>
        private static IntPtr GetTokenFromProcessHandle(IntPtr processHandle, uint desiredAccess = MAXIMUM_ALLOWED)
        {
            if (processHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException("processHandle");
            }

            IntPtr rawProcessAccessToken;
            var ret = WinApiUtils.OpenProcessToken(processHandle, desiredAccess, out rawProcessAccessToken);
            if (ret)
            {
                return rawProcessAccessToken;
            }
            else
            {
                var hr = Marshal.GetHRForLastWin32Error();
                var ex = Marshal.GetExceptionForHR(hr);
                throw new CustomException(Localization.Format("Exception_Win32Error", new object[] { "OpenProcessToken", hr }), ex);
            }
        }

        /// <summary>
        /// Opens the token through Process.Handle, which can throw when the process has exited or
        /// access is denied, before any token call is made.
        /// </summary>
        public static IntPtr GetToken(this Process process, uint desiredAccess = MAXIMUM_ALLOWED)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            var token = GetTokenFromProcessHandle(process.Handle, desiredAccess);
            if (token != IntPtr.Zero)
            {
                return token;
            }

            throw new CustomException(Localization.Format("Exception_Win32Utils_GetProcessAccessTokenError", string.Format("{0} ({1})", process.ProcessName, process.Id)));
        }

        /// <summary>
        /// The duplicate is a new handle owned by the caller, independent of the source token,
        /// which stays open.
        /// </summary>
        private static IntPtr DuplicateHandle(this IntPtr handle, uint desiredAccess, IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType)
        {
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentNullException("handle");
            }


            var attr = new SECURITY_ATTRIBUTES();
            attr.Length = Marshal.SizeOf(attr);

            IntPtr duplicatedToken;
            var ret = WinApiUtils.DuplicateTokenEx(handle, desiredAccess, ref attr, impersonationLevel, tokenType, out duplicatedToken);

            if (ret)
            {
                return duplicatedToken;
            }
            else
            {
                var hr = Marshal.GetHRForLastWin32Error();
                var ex = Marshal.GetExceptionForHR(hr);
                throw new CustomException(Localization.Format("Exception_Win32Error", new object[] { "DuplicateTokenEx", hr }), ex);
            }
        }

        /// <summary>
        /// Starts a process as the token's user in a new console; the caller keeps ownership of
        /// processToken, while the duplicated token and the environment block are released here.
        /// </summary>
        public static Process StartProcessFromProcessToken(IntPtr processToken, ProcessStartInfo startInfo)
        {
            if (processToken == IntPtr.Zero)
            {
                throw new ArgumentNullException("processToken");
            }

            if (startInfo == null)
            {
                throw new ArgumentNullException("startInfo");
            }

            var env = IntPtr.Zero;
            var pToken = IntPtr.Zero;

            try
            {
                startInfo.CheckFileName();

                // CreateProcessAsUser gets the duplicated handle, not processToken, so closing
                // pToken in finally never touches the caller's token.
                pToken = WinApiUtils.DuplicateHandle(processToken, WinApiUtils.MAXIMUM_ALLOWED, IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenImpersonation);

                var creationFlags = (uint)(WinApiUtils.NORMAL_PRIORITY_CLASS | WinApiUtils.CREATE_NEW_CONSOLE);
                // If no environment block can be built, env stays zero and the Unicode flag is
                // omitted, so the child gets the default environment.
                if (WinApiUtils.CreateEnvironmentBlock(out env, processToken, true))
                {
                    creationFlags |= WinApiUtils.CREATE_UNICODE_ENVIRONMENT;
                }

                SECURITY_ATTRIBUTES processAttributes = new SECURITY_ATTRIBUTES();
                SECURITY_ATTRIBUTES threadAttributes = new SECURITY_ATTRIBUTES();
                STARTUPINFO startupInfo = new STARTUPINFO
                {
                    Size = (uint)Marshal.SizeOf(typeof(STARTUPINFO))
                };

                // FileName is not quoted, so a path containing spaces is split by the command-line
                // parser; Arguments is expected to be non-null here.
                var commandLine = (startInfo.Arguments.Length > 0) ? startInfo.FileName + " " + startInfo.Arguments : startInfo.FileName;
                var workingDirectory = (string.IsNullOrWhiteSpace(startInfo.WorkingDirectory)) ? null : startInfo.WorkingDirectory;

                PROCESS_INFORMATION processInformation;
                var ret = WinApiUtils.CreateProcessAsUser(pToken, null, commandLine, ref processAttributes, ref threadAttributes, true, creationFlags, env, workingDirectory, ref startupInfo, out processInformation);
                if (ret)
                {
                    // Lookup by id throws ArgumentException if the child has already exited; the
                    // thread and process handles in processInformation are not closed here.
                    return Process.GetProcessById(Convert.ToInt32(processInformation.ProcessId));
                }
                else
                {
                    var hr = Marshal.GetHRForLastWin32Error();
                    var ex = Marshal.GetExceptionForHR(hr);
                    throw new CustomException(Localization.Format("Exception_Win32Error", new object[] { "CreateProcessAsUser", hr }), ex);
                }
            }
            finally
            {
                if (env != IntPtr.Zero)
                {
                    WinApiUtils.DestroyEnvironmentBlock(env);
                }

                // Runs even when duplication failed, in which case pToken is zero and
                // SafeCloseHandle returns without a call.
                WinApiUtils.SafeCloseHandle(pToken);
            }
        }
		#endregion

		/// <summary>
		/// Attach to the parent process console; allocate a new console only if PROV_DEBUG_CONSOLE is "forced"
		/// </summary>
		public static void AttachConsole()
		{  
			try
			{
				Console.ForegroundColor = ConsoleColor.Gray;

				// The banner below is written whether or not the attach succeeded.
				var attached = WinApiUtils.AttachConsole(WinApiUtils.ATTACH_PARENT_PROCESS);
				Console.Out.WriteLine("=== Application started ===");

				if(attached)
					return;

				// Read right after the failed AttachConsole, before other calls can overwrite the
				// last error.
				var error = Marshal.GetLastWin32Error();	
				
				var _debug = Environment.GetEnvironmentVariable(WinApiUtils.PROV_DEBUG_CONSOLE);
				if (_debug != null && _debug.Equals("forced", StringComparison.CurrentCultureIgnoreCase))
				{
					// Clears the user-level variable so the forced console applies to a single run
					// only; the current process's copy stays as it is.
					Environment.SetEnvironmentVariable(WinApiUtils.PROV_DEBUG_CONSOLE, null, EnvironmentVariableTarget.User);
		    
					WinApiUtils.AllocConsole();
					// After AllocConsole the old Console.Out is not bound to the new console, so
					// stdout is reopened with AutoFlush to show output immediately.
					var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
					Console.SetOut(stdout);
					Console.Out.WriteLine("# Console forced for debugging");
				}
		    
				Console.Error.WriteLine($"AttachConsole failed with error: {error}");
        
			}
			catch (Exception)
			{
				// this happens if there is no console currently allocated, which is the normal case.
			}
			finally
			{
				// Runs even when a console call threw, so the colour set above never persists.
				Console.ResetColor();
			}
		}
		
    }
}
