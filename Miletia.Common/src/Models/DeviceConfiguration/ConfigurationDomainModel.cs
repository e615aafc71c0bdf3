/*
 * Holds a JoinDomainType action with domain and workgroup names, a user name and password, an OU
 * string and a PersistantCmd flag, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationDomainModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }

        public JoinDomainType Action { get; set; }

        public String Domain { get; set; }

        public String Workgroup { get; set; }

        public String Username { get; set; }

        public String Password { get; set; }

        public String OU { get; set; }

        public Boolean PersistantCmd { get; set; }
    }
}
