using System;
using Miletia.Common.Ftp;

namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// FTP server holding agent, image and profile updates, and what to do with it.
    /// </summary>
    [Serializable]
    public class FtpUpdateModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public FtpUpdateAction Action { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string Path { get; set; }

        public string FullPath { get; set; }

        public bool DoByLibrary { get; set; }

        public bool FtpUpdateAutoEnabled { get; set; }

        public int RessourceId { get; set; }

        public FtpUpdateHelper CheckUpdate { get; set; }
    }
}
