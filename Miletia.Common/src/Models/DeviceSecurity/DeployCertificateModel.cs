using System;

namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// Certificate file to deploy.
    /// </summary>
    [Serializable]
    public class DeployCertificateModel : ModelTransfer
    {
    }
}
