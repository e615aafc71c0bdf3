using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// File upload request.
    /// </summary>
    [Serializable]
    public class UploadFileModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }
    }
}
