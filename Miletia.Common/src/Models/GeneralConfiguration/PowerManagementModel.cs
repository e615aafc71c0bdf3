/*
 * Holds which ShutDown action a power-management command carries, with the usual message fields.
 */
using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    [Serializable]
    public class PowerManagementModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public ShutDown ShutDown { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// True only for the six listed ShutDown values; any other enum value gives false, so a
        /// value missing from this list never counts as a shutdown or reboot.
        /// </summary>
        public bool IsShutdownOrReboot()
        {
            return ShutDown == ShutDown.ForcedShutdown
                || ShutDown == ShutDown.ForcedReboot
                || ShutDown == ShutDown.Shutdown
                || ShutDown == ShutDown.Reboot
                || ShutDown == ShutDown.ForcedPowerOff
                || ShutDown == ShutDown.ForcedRebootOnly;
        }
    }
}
