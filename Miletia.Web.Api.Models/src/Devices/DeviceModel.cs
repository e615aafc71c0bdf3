using System;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.Devices
{
    /// <summary>
    /// Base of the device models returned by the REST API.
    /// </summary>
    [Serializable]
    public class DeviceModel : IApiModel
    {
    }
}
