/*
 * Holds the message fields plus two flags, Result and AutoFtpUpdateEnabled; both stay false until
 * assigned.
 */
using System;



namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class LaunchStartupCommandModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }
        public String[] MessageParams { get; set; }
        public String Message { get; set; }
        public Boolean Result { get; set; }
        public Boolean AutoFtpUpdateEnabled { get; set; }
    }
}
