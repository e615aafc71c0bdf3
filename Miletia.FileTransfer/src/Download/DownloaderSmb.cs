/*
 * Completes an "smb" download by copying the file at the model's Path to its TargetPath, returning
 * the model or, on any exception, a logged ModelError with its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloaderSmb : Downloader
    {
        #region Properties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"smb"};

        #endregion

        #region Constructor

        public DownloaderSmb(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            try
            {
                // File.Copy without overwrite throws when TargetPath already exists, so an
                // existing target yields a ModelError and the source is left in place.
                File.Copy(command.Model.Path, command.Model.TargetPath);
                return command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this, "MiletiaLogger").Warn("Error during download file (Smb)", ex);
                return new ModelError {Message = ex.Message};
            }
        }

        #endregion
    }
}
