/*
 * Carries a list of MAC address strings beside the message fields.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class WakeOnLanModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public List<String> MacsToWakeUp { get; set; }

        public String Message { get; set; }

        public WakeOnLanModel()
        {
            // Starts the list empty, not null, so callers can Add to it straight away.
            MacsToWakeUp = new List<String>();
        }
    }
}
