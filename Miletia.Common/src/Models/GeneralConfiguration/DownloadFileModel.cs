using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// File to download to the device.
    /// </summary>
    [Serializable]
    public class DownloadFileModel : ModelTransfer
    {
    }
}
