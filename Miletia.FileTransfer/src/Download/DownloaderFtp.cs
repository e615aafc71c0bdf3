/*
 * Downloads "ftp" and "ftps" URLs with WebClient, reading the whole file into memory before
 * writing it to TargetPath. Credentials come from the user:password part before '@' in the URL,
 * and failures are logged and returned as a ModelError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloaderFtp : Downloader
    {
        #region Properties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"ftp", "ftps"};

        #endregion

        #region CTor

        public DownloaderFtp(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel result;

            var client = new WebClient();
            client.Credentials = GetCredential(command.Model.Path);
            try
            {
                var download = client.DownloadData(command.Model.Path);

                // FileMode.Create truncates an existing target, so a previous file at TargetPath
                // is overwritten.
                var fs = new FileStream(command.Model.TargetPath, FileMode.Create);
                fs.Write(download, 0, download.Length);
                fs.Close();

                result = command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this, "MiletiaLogger").Warn("Error during download file (Ftp)", ex);
                result = new ModelError {Message = ex.Message};
            }

            return result;
        }

        private static NetworkCredential GetCredential(string url)
        {
            var cred = new NetworkCredential();
            url = url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? url.Substring("ftp://".Length) : url;
            var atIndex = url.IndexOf("@", StringComparison.Ordinal);
            if (atIndex < 0)
            {
                return cred;
            }

            url = url.Substring(0, atIndex);
            var userAndPassword = url.Split(':');
            if (userAndPassword.Length == 2)
            {
                cred.UserName = userAndPassword[0];
                cred.Password = userAndPassword[1];
            }

            return cred;
        }

        #endregion
    }
}
