/*
 * Serves smb download requests by copying the file at the model's Path to its TargetPath, leaving
 * the source in place. Success returns the command's model, and any failure is logged and returned
 * as a ModelError with the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using Miletia.Common.Plugin;
using Miletia.Common;
using System.IO.Compression;

namespace Miletia.Adapter.Common.Download
{
    public class DownloaderSmb : Downloader
    {
        #region params

        public override IEnumerable<string> Protocols
        {
            get { return protocols; }
        }

        private readonly IEnumerable<string> protocols = new List<string> {"smb"};

        #endregion

        #region constructor

        public DownloaderSmb(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel model = null;

            try
            {
                // This File.Copy overload does not overwrite, so an existing target file makes the
                // copy throw and the result a ModelError.
                File.Copy(command.Model.Path, command.Model.TargetPath);

                model = command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("Error during download file (Smb)");
                Logger.GetLogger(this).Warn(ex);
                model = new ModelError {Message = ex.Message};
            }

            return model;
        }

        #endregion
    }
}
