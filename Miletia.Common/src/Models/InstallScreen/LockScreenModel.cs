/*
 * Holds two switches, ShowLockScreen and ReplaceShell, and a RestoreShell string, next to the
 * usual message fields.
 */
using System;

namespace Miletia.Common.Models.InstallScreen
{
    [Serializable]
    public class LockScreenModel : IModelCommand
    {
        public bool ShowLockScreen { get; set; }

        public bool ReplaceShell { get; set; }

        public string RestoreShell { get; set; }

        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
    }
}
