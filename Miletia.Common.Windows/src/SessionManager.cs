/*
 * Lists the Terminal Services sessions on the local machine through wtsapi32 and turns each into a
 * WindowsUserInfo with its user name, domain, logon time and flags for active, local-account,
 * console and RDP sessions. GetCurrentUsers walks the native session array under a shared lock and
 * calls one private helper per session field; each helper queries one info class and frees its own
 * native buffer. GetCurrentUserBySessionId and GetPrimaryUser each have two overloads: one takes a
 * fresh snapshot, and one works on a snapshot the caller already holds, so several lookups can
 * share one enumeration.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Miletia.Common.Logging;
using Miletia.Common.NativeModels;
using Miletia.Common.Windows.Models;

namespace Miletia.Common.Windows
{
    public static class SessionManager
    {
        private static readonly ILogger _logger;
        /// <summary>
        /// Taken only by GetCurrentUsers, so the enumeration, the per-session queries and the final
        /// free of one call never interleave with another call's.
        /// </summary>
        private static readonly object _wtsLock;

        /// <summary>
        /// A zero return means failure; IntPtr.Zero as the server handle targets the local machine,
        /// and the reserved and version arguments are fixed at 0 and 1.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions")]
        private static extern int WTSEnumerateSessions(IntPtr pServer, [MarshalAs(UnmanagedType.U4)] int iReserved, [MarshalAs(UnmanagedType.U4)] int iVersion, ref IntPtr pSessionInfo, [MarshalAs(UnmanagedType.U4)] ref int iCount);

        /// <summary>
        /// The wide-character entry point, which is why the helpers read the returned buffer with
        /// PtrToStringUni.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr pServer, uint iSessionId, WTS_INFO_CLASS oInfoClass, out IntPtr pBuffer, out uint iBytesReturned);

        /// <summary>
        /// Frees buffers allocated by the two functions above; every caller frees only a non-zero
        /// pointer.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory", SetLastError = true)]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        static SessionManager()
        {
            _wtsLock = new object();
            _logger = Logger.GetLogger(typeof(SessionManager), null);
        }

        /// <summary>
        /// Returns one entry per enumerated session in native order, or an empty array if
        /// enumeration fails; if an exception escapes the loop, the finally block still logs and
        /// frees before the exception propagates.
        /// </summary>
        public static WindowsUserInfo[] GetCurrentUsers()
        {
            lock (_wtsLock)
            {
                IntPtr pSessionInfo = IntPtr.Zero;
                WindowsUserInfo[] sessionUsers;
                int iCount = 0; 
                if( WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessionInfo, ref iCount) == 0 )
                {
                    _logger.Warn("Unable to find any session");
                    return Array.Empty<WindowsUserInfo>();
                }

                _logger.Info($"{iCount} session found on the local machine");
                sessionUsers = new WindowsUserInfo[iCount];

                try
                {
                    // Read once; a session whose domain equals this name, compared without regard
                    // to case, is flagged as a local-account session.
                    string localMachineName = Environment.MachineName;

                    for (int i = 0; i < iCount; i++)
                    {
                        uint sessionID;
                        string username;
                        string domain;
                        DateTime? loginTime;
                        string sessionName;
                        WindowsUserInfo userInfo;
                        WTS_SESSION_INFO session_info;

                        // Entries lie back to back, so entry i starts at the base pointer plus i
                        // times the structure size; with size S, the third entry (i = 2) starts at
                        // base + 2S.
                        session_info = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSessionInfo + i * Marshal.SizeOf(typeof(WTS_SESSION_INFO)), typeof(WTS_SESSION_INFO));
                        sessionID = (uint)session_info.SessionID;
                        // Each of these helpers returns null rather than throwing when a query
                        // fails, so a session can come back with missing fields.
                        username = GetUsername(sessionID);
                        domain = GetDomain(sessionID);
                        loginTime = GetLoginTime(sessionID);
                        sessionName = session_info.WinStationName;

                        // Flag examples: domain "pc01" on machine "PC01" makes
                        // IsLocalAccountSession true; session name "RDP-Tcp#3" makes IsRdpSession
                        // true; only the exact name "Console", in any case, sets IsConsoleSession.
                        userInfo = new WindowsUserInfo
                        {
                            SessionId = sessionID,
                            Username = username,
                            Domain = domain,
                            SessionName = sessionName,
                            LoginTime = loginTime,
                            IsActive = session_info.State == WTS_CONNECTSTATE_CLASS.WTSActive,
                            IsLocalAccountSession = !string.IsNullOrWhiteSpace(domain) && string.Equals(domain, localMachineName, StringComparison.OrdinalIgnoreCase),
                            IsConsoleSession = !string.IsNullOrWhiteSpace(sessionName) && string.Equals(sessionName, "Console", StringComparison.OrdinalIgnoreCase),
                            IsRdpSession = !string.IsNullOrWhiteSpace(sessionName) && sessionName.StartsWith("RDP-Tcp", StringComparison.OrdinalIgnoreCase)
                        };

                        _logger.Info($"{userInfo}");
                        sessionUsers[i] = userInfo;
                    }
                }
                finally
                { 
                    // On an exception this count shows how many slots were filled before the
                    // failure.
                    _logger.Info($"{sessionUsers.Count(x => x != null)}/{iCount} session info loaded");

                    if (pSessionInfo != IntPtr.Zero)
                    {
                        // Freed only after the loop, because every PtrToStructure call above reads
                        // from this buffer.
                        WTSFreeMemory(pSessionInfo);
                    }
                }

                return sessionUsers;
            }
        }

        /// <summary>
        /// Enumerates all sessions on each call; returns null for a negative ID or when no session
        /// matches.
        /// </summary>
        public static WindowsUserInfo GetCurrentUserBySessionId(int sessionId)
        {
            if (sessionId < 0)
            {
                _logger.Warn($"Invalid session ID {sessionId}: must be non-negative");
                return null;
            }

            return GetCurrentUserBySessionId(sessionId, GetCurrentUsers());
        }

        /// <summary>
        /// Searches the given snapshot without re-enumerating; the first entry with a matching ID
        /// wins.
        /// </summary>
        public static WindowsUserInfo GetCurrentUserBySessionId(int sessionId, WindowsUserInfo[] users)
        {
            if (sessionId < 0)
            {
                _logger.Warn($"Invalid session ID {sessionId}: must be non-negative");
                return null;
            }

            if (users == null)
            {
                return null;
            }

            return users.FirstOrDefault(x => x.SessionId == sessionId);
        }

        /// <summary>
        /// Takes a fresh snapshot on every call.
        /// </summary>
        public static WindowsUserInfo GetPrimaryUser()
        {
            return GetPrimaryUser(GetCurrentUsers());
        }

        /// <summary>
        /// Pick the most interactive active user's desktop session.
        ///
        /// Selection order (first non-empty wins):
        ///   1. Active + IsLocalAccountSession + IsConsoleSession
        ///   2. Active + IsConsoleSession
        ///   3. Active + IsRdpSession + IsLocalAccountSession
        ///   4. Active + IsRdpSession
        ///   5. Active + IsLocalAccountSession
        ///   6. Active                                             — last resort, any session
        ///
        /// Active sessions (WTSActive state) with a user name only. Returns null when nothing matches.
        /// </summary>
        public static WindowsUserInfo GetPrimaryUser(WindowsUserInfo[] users)
        {
            if (users == null)
            {
                return null;
            }

            // Sessions without a user name are dropped here, so disconnected or service sessions
            // with no user never reach the tiers below.
            WindowsUserInfo[] candidates = users
                .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Username))
                .ToArray();

            if (candidates.Length == 0)
            {
                return null;
            }

            // Within a tier, array order decides. For example, with active named sessions A (RDP,
            // local account) and then B (console, domain account), tier one finds nothing and tier
            // two returns B.
            WindowsUserInfo result =
                candidates.FirstOrDefault(x => x.IsConsoleSession && x.IsLocalAccountSession) ??
                candidates.FirstOrDefault(x => x.IsConsoleSession) ??
                candidates.FirstOrDefault(x => x.IsRdpSession && x.IsLocalAccountSession) ??
                candidates.FirstOrDefault(x => x.IsRdpSession) ??
                candidates.FirstOrDefault(x => x.IsLocalAccountSession) ??
                candidates[0];

            return result;
        }

        /// <summary>
        /// Returns null when the query fails, when the name is blank, or when an exception is
        /// thrown and logged.
        /// </summary>
        private static string GetUsername(uint sessionId)
        {
            IntPtr pBuffer = IntPtr.Zero;

            try
            {
                uint resultLength;
                string username;

                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out pBuffer, out resultLength))
                {
                    return null;
                }

                username = Marshal.PtrToStringUni(pBuffer);
                return string.IsNullOrWhiteSpace(username) ? null : username;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unable to retrieve the username from session {sessionId}", ex);
                return null;
            }
            finally
            {
                // Runs on every path, including the early null return and the catch, so the native
                // buffer is freed whenever the query allocated it.
                if (pBuffer != IntPtr.Zero)
                {
                    WTSFreeMemory(pBuffer);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as GetUsername; its result drives IsLocalAccountSession.
        /// </summary>
        private static string GetDomain(uint sessionId)
        {
            IntPtr pBuffer = IntPtr.Zero;

            try
            {
                uint resultLength;
                string domain;

                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSDomainName, out pBuffer, out resultLength))
                {
                    return null;
                }

                domain = Marshal.PtrToStringUni(pBuffer);
                return string.IsNullOrWhiteSpace(domain) ? null : domain;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unable to retrieve the domain from session {sessionId}", ex);
                return null;
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    WTSFreeMemory(pBuffer);
                }
            }
        }

        /// <summary>
        /// Returns the logon time in UTC, or null when the query fails, the buffer is too short or
        /// the stored value is not positive.
        /// </summary>
        private static DateTime? GetLoginTime(uint sessionId)
        {
            IntPtr pBuffer = IntPtr.Zero;

            try
            {
                uint resultLength;
                long fileTime;

                if (!WTSQuerySessionInformation(
                    IntPtr.Zero,
                    sessionId,
                    WTS_INFO_CLASS.WTSLogonTime,
                    out pBuffer,
                    out resultLength))
                {
                    return null;
                }

                // The value is read as a 64-bit integer, so at least 8 bytes must have been
                // returned.
                if (pBuffer == IntPtr.Zero || resultLength < sizeof(long))
                {
                    return null;
                }

                fileTime = Marshal.ReadInt64(pBuffer);

                // A zero or negative value is treated as no recorded logon.
                if (fileTime <= 0)
                {
                    return null;
                }

                // Reads the value as a FILETIME count of 100-nanosecond intervals; 10,000,000
                // would be one second past the FILETIME epoch.
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                // FromFileTimeUtc throws this for values beyond DateTime's range; such values
                // become null without a log entry.
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unable to retrieve the logon time from session {sessionId}", ex);
                return null;
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    WTSFreeMemory(pBuffer);
                }
            }
        }
    }
}
