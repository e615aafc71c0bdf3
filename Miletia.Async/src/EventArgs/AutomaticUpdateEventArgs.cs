/*
 * Carries the update targets as a bit set, so one event can name several targets at once.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async.EventArgs
{
    public class AutomaticUpdateEventArgs : AsyncEventArgs
    {
        public AutomaticUpdateType Type { get; set; }
    }

    [Flags]
    public enum AutomaticUpdateType
    {
        None = 0,

        WindowsAgent = 1,

        LinuxAgent = 2,

        /// <summary>
        /// Agent is 3 and All is 7, so test single targets with a bitwise AND or HasFlag.
        /// </summary>
        Agent = WindowsAgent | LinuxAgent,

        WindowsVnc = 4,

        All = WindowsAgent | LinuxAgent | WindowsVnc,

        /// <summary>
        /// Name used by the VNC downloader (Miletia.Manager).
        /// </summary>
        VncDownloadSetVNC = WindowsVnc,
        /// <summary>
        /// Both aliases equal WindowsVnc (4) and add no new bit.
        /// </summary>
        VncUpdate = WindowsVnc
    }
}
