/*
 * Serves ftp and ftps download requests by reading the whole remote file into memory with
 * WebClient and writing it to the target path. GetCredential parses user and password from the URL
 * before the request. Any failure inside the try block is logged and returned as a ModelError with
 * the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using Miletia.Common.Plugin;
using System.Security.Cryptography;

namespace Miletia.Adapter.Common.Download
{
    public class DownloaderFtp : Downloader
    {
        #region params

        public override IEnumerable<string> Protocols
        {
            get { return protocols; }
        }

        private readonly IEnumerable<string> protocols = new List<string> {"ftp", "ftps"};

        #endregion

        #region constructor

        public DownloaderFtp(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel model = null;

            WebClient client = new WebClient();
            // This runs outside the try block, so an exception from GetCredential, such as one
            // from a null Path, propagates instead of becoming a ModelError.
            client.Credentials = GetCredential(command.Model.Path);

            try
            {
                byte[] dwnFileBytes = client.DownloadData(command.Model.Path);

                // FileMode.Create truncates an existing target file, so a repeated download
                // replaces it.
                FileStream FS = new FileStream(command.Model.TargetPath, FileMode.Create);
                FS.Write(dwnFileBytes, 0, dwnFileBytes.Length);
                FS.Close();

                model = command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("Error during download file (Ftp)");
                Logger.GetLogger(this).Warn(ex);
                model = new ModelError {Message = ex.Message};
            }

            return model;
        }

        private static NetworkCredential GetCredential(string url)
        {
            NetworkCredential result = new NetworkCredential();
            url = url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? url.Substring("ftp://".Length) : url;
            int atIndex = url.IndexOf("@", StringComparison.Ordinal);
            if (atIndex < 0)
            {
                return result;
            }
            url = url.Substring(0, atIndex);
            string[] credentials = url.Split(':');

            if (credentials.Length == 2)
            {
                result.UserName = credentials[0];
                result.Password = credentials[1];
            }
            return result;
        }

        #endregion
    }
}
