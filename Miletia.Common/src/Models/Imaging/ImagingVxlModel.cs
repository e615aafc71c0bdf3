/*
 * Plays the same role as ImagingModel but for an FTP source: address, port, credentials, path and
 * image name, with an ImageVxlMode instead of an ImageMode.
 */
using System;

namespace Miletia.Common.Models.Imaging
{
    [Serializable]
    public class ImagingVxlModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string FtpUrl { get; set; }
        public string FtpPort { get; set; }
        public string FtpLogin { get; set; }
        public string FtpPassword { get; set; }
        public string Path { get; set; }
        public string ImageName { get; set; }
        public ImageVxlMode ImageMode { get; set; }
        public string Message { get; set; }
    }
}
