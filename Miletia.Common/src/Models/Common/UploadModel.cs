using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// File to upload from Path.
    /// </summary>
    [Serializable]
    public class UploadModel : ModelTransfer, IModelUpload
    {
    }
}
