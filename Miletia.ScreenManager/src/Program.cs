/*
 * Turns the display on or off from one command-line argument by posting a monitor-power system
 * command through Win32 PostMessage, then maps the post's success to exit code 0, or 1 otherwise.
 */
using System;
using System.Runtime.InteropServices;

namespace Miletia.ScreenManager
{
    class Program
    {
        public const int MOUSEEVENTF_MOVE = 0x0001;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MONITORPOWER = 0xF170;

        [DllImport("User32.DLL", EntryPoint = "PostMessage")]
        public static extern Boolean PostMessage(Int32 hWnd, UInt32 Msg, Int32 wParam, Int32 lParam);

        [DllImport("User32.DLL", EntryPoint = "mouse_event")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

        public static int Main(string[] args)
        {
            Boolean result = false;

            // Any argument count other than one, or a word other than on or off (compared
            // case-insensitively via ToLower), leaves result false, so the process exits 1.
            if (args != null && args.Length == 1)
            {
                if (args[0].ToLower() == "on")
                {
                    result = MonitorPowerOn();
                }
                else if (args[0].ToLower() == "off")
                {
                    result = MonitorPowerOff();
                }
            }

            // For example, args {"OFF"} with a successful post gives exit code 0.
            return result ? 0 : 1;
        }

        private static Boolean MonitorPowerOn()
        {
            // Success only means the message was posted; the mouse move's outcome is not checked.
            Boolean wasSuccessful = PostMessage(0xFFFF, WM_SYSCOMMAND, SC_MONITORPOWER, -1);

            // move the mouse a little to ensure the cursor is visible on screen
            mouse_event(MOUSEEVENTF_MOVE, 0, 1, 0, UIntPtr.Zero);

            return wasSuccessful;
        }

        private static Boolean MonitorPowerOff()
        {
            // Differs from MonitorPowerOn only in the lParam value 2 and in sending no mouse move.
            Boolean wasSuccessful = PostMessage(0xFFFF, WM_SYSCOMMAND, SC_MONITORPOWER, 2);

            return wasSuccessful;
        }
    }
}
