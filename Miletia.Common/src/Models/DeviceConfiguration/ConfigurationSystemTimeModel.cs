/*
 * Time settings: a time zone name, a system time as an Int64, an NTP flag and server list, a
 * daylight saving flag and a CreateDate TimeSpan.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationSystemTimeModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }
        
        public TimeSpan CreateDate { get; set; }
        
        public String TimeZoneName { get; set; }
        
        public Int64 SystemTime { get; set; }
        
        public Boolean NtpEnabled { get; set; }
        
        /// <summary>
        /// A list here, while ConfigurationNTPModel keeps NtpNames in one string.
        /// </summary>
        public IList<String> NtpNames { get; set; }
        
        public Boolean DaylightSaving { get; set; }

        public String Message { get; set; }
    }
}
