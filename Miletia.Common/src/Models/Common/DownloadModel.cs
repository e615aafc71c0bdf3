using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// File to download to TargetPath.
    /// </summary>
    [Serializable]
    public class DownloadModel : ModelTransfer
    {
    }
}
