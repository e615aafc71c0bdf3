/*
 * Holds Reboot and DisplayInstallScreen flags beside the message fields; int, string and bool are
 * the same types as Int32, String and Boolean.
 */
using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class StartPersistantModeModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public bool Reboot { get; set; }
        public bool DisplayInstallScreen { get; set; }
    }
}
