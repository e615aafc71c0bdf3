/*
 * Resolves the security identifier of the account whose name equals the local machine name, asking
 * the system named by the host and domain from the IP global properties. GetSid calls
 * LookupAccountName twice: once with empty buffers to learn the sizes, then with buffers of
 * exactly those sizes.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;


namespace Miletia.InstallationTools
{
    internal static class ComputerUtils
    {
        /// <summary>
        /// On return, cbSid holds the SID size in bytes and cbReferencedDomainName holds the
        /// domain-name length in characters. SetLastError lets the failure code be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountName([In][MarshalAs(UnmanagedType.LPTStr)] string systemName,
            [In][MarshalAs(UnmanagedType.LPTStr)] string accountName,
            IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use);

		/// <summary>
		/// https://stackoverflow.com/questions/28036322/get-the-user-sid-without-elevated-permissions
		/// </summary>
		public static SecurityIdentifier GetSid()
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            string fullyQualifiedDomainName = $"{computerProperties.HostName}.{computerProperties.DomainName}";
            string machineName = Environment.MachineName;

            int cbSid = 0;
            int referencedDomainNameLength = 0;

            // Sizing call: the null buffers and zero sizes make it fail and report the sizes it
            // needs.
            bool result = LookupAccountName(fullyQualifiedDomainName, machineName, IntPtr.Zero, ref cbSid, null, ref referencedDomainNameLength, out _);

            int error = Marshal.GetLastWin32Error();
            // Any other error code is thrown before anything is allocated.
            if (error != 122) // is ERROR_INSUFFICIENT_BUFFER
            {
                throw new Win32Exception(error);
            }

            StringBuilder referencedDomainName = new StringBuilder(referencedDomainNameLength);
            IntPtr sidPointer = Marshal.AllocHGlobal(cbSid);

            result = LookupAccountName(fullyQualifiedDomainName, machineName, sidPointer, ref cbSid, referencedDomainName, ref referencedDomainNameLength, out _);

            if (!result)
            {
                error = Marshal.GetLastWin32Error();
                // The error code is read before the buffer is freed, and the buffer is freed
                // before throwing.
                Marshal.FreeHGlobal(sidPointer);
                throw new Win32Exception(error);
            }

            // The SecurityIdentifier is built from the unmanaged buffer before that buffer is
            // freed.
            SecurityIdentifier sid = new SecurityIdentifier(sidPointer);
            Marshal.FreeHGlobal(sidPointer);

            return sid;
        }
    }
}
