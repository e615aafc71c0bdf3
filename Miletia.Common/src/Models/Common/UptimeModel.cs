/*
 * Carries an uptime as a TimeSpan, zero until set, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class UptimeModel : IModelCommand
    {
        public TimeSpan Uptime { get; set; }

        public Int32 MessageNumber { get; set; }

        public String Message { get; set; }

        public String[] MessageParams { get; set; }
    }
}
