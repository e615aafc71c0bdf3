/*
 * Marked Obsolete, so each use raises a build warning; holds a service name, a ServiceManagement
 * action, a start mode and a ServiceModel list.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Models.DeviceSecurity
{
    [Obsolete]
    [Serializable()]
    public class ManagementServiceModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String ServiceName { get; set; }

        public ServiceManagement ServiceManagement { get; set; }

        public List<ServiceModel> Services { get; set; }

        public ManagementServiceStartMode StartMode { get; set; }

        public String Message { get; set; }
    }
}
