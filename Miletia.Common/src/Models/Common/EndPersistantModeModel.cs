/*
 * Describes ending persistent mode with a Shell string, a write filter type and restore flag, a
 * startup command flag and a reboot flag, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class EndPersistantModeModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Shell { get; set; }

        public Boolean RestoreWriteFilter { get; set; }

        public Boolean HasStartupCommand { get; set; }

        public Boolean Reboot { get; set; }

        public String WriteFilterType { get; set; }

        public String Message { get; set; }
    }
}
