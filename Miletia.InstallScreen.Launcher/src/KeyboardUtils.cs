using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Process = System.Diagnostics.Process;

namespace Miletia.InstallScreen.Launcher
{
    /// <summary>
    /// This is a global low-level keyboard hook that swallows system key combinations while the
    /// screen is shown.
    /// </summary>
    class KeyboardUtils
    {
        private delegate int LowLevelKeyboardProcDelegate(int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam);

        private struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
#pragma warning disable 169
            private int scanCode;
            public int flags;
            private int time;
            private int dwExtraInfo;
#pragma warning restore 169
        }

        /// <summary>
        /// The delegate is kept in a field so the garbage collector cannot collect it while native
        /// code still calls it.
        /// </summary>
        private LowLevelKeyboardProcDelegate lowLevelKeyboardProcDelegate;

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExA", CharSet = CharSet.Ansi)]
        private static extern IntPtr SetWindowsHookEx(int hookType, LowLevelKeyboardProcDelegate lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern int UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern int CallNextHookEx(int hHook, int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        private IntPtr hook = IntPtr.Zero;
        const int WH_KEYBOARD_LL = 13;
        const int VK_TAB = 0x09;
        const int VK_ESCAPE = 0x1B;
        const int VK_LWIN = 0x5B;
        const int VK_RWIN = 0x5C;
        const int LLKHF_EXTENDED = 0x01;
        const int LLKHF_ALTDOWN = 0x20;

        private int LowLevelKeyboardProc(int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam)
        {
            var blockKey = false;

            // These are WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN and WM_SYSKEYUP.
            if (wParam == 256 || wParam == 257 || wParam == 260 || wParam == 261)
            {
                // Flags are compared with ==, so a key carrying any other flag bit passes through.
                // The last test blocks any key whose flags are exactly Alt-down, for example
                // Alt+F4 (0x20). Plain Escape has flags 0 and is blocked.
                if (lParam.vkCode == VK_TAB && lParam.flags == LLKHF_ALTDOWN
                    || lParam.vkCode == VK_ESCAPE && lParam.flags == LLKHF_ALTDOWN
                    || lParam.vkCode == VK_ESCAPE && lParam.flags == 0
                    || lParam.vkCode == VK_LWIN && lParam.flags == LLKHF_EXTENDED
                    || lParam.vkCode == VK_RWIN && lParam.flags == LLKHF_EXTENDED
                    || lParam.flags == LLKHF_ALTDOWN)
                {
                    blockKey = true;
                }
            }

            // Returning nonzero without calling the next hook drops the key.
            return blockKey ? 1 : CallNextHookEx(0, nCode, wParam, ref lParam);
        }

        public void ReleaseKeyboardHook()
        {
            // Low-level hooks exist only on Windows; elsewhere there is nothing to release.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            UnhookWindowsHookEx(hook);
        }

        public void KeyboardHook()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            using (var curProcess = Process.GetCurrentProcess())
            using (var curModule = curProcess.MainModule)
            {
                lowLevelKeyboardProcDelegate = LowLevelKeyboardProc;

                var hInst = GetModuleHandle(curModule.ModuleName);

                // Thread id 0 hooks every thread on the desktop. The callback runs on this thread,
                // so it needs the message loop started by Application.Run.
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, lowLevelKeyboardProcDelegate, hInst, 0);
            }
        }

    }
}
