/*
 * Describes one imaging job: the server's URL, port, login, password, user and path, the image
 * name, the Sysprepset value, an OEM flag and the ImageMode, plus the usual message fields.
 */
using System;

namespace Miletia.Common.Models.Imaging
{
    [Serializable]
    public class ImagingModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }

        public string ServerUrl { get; set; }
        /// <summary>
        /// A string, so parsing and range checks are left to whoever reads the model.
        /// </summary>
        public string ServerPort { get; set; }
        public string ServerLogin { get; set; }
        public string ServerPassword { get; set; }
        public string ServerUser { get; set; }
        public string ServerPath { get; set; }
        public string ImageName { get; set; }
        public string Sysprepset { get; set; }

        public bool IsOEM { get; set; }

        public ImageMode ImageMode { get; set; }
        public string Message { get; set; }
    }
}
