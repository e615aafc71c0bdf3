/*
 * Stores a command sent to an Android device, with its command type and a WebGuid, alongside the
 * GapiEntity fields.
 */
using System;
using Miletia.AndroidDevicesManagement.gapi.models.commands;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [Serializable]
    public class AndroidOperationPoco : GapiEntity
    {
        public virtual AndroidDevicePoco AndroidDevice { get; set; }

        public virtual Guid WebGuid { get; set; }

        public virtual CommandType CommandType { get; set; }
    }
}
