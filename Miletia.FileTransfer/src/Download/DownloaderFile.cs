/*
 * Completes a "file" download by moving, not copying, a local file from the path named in the
 * command to its TargetPath. It returns the model, or a ModelError carrying the exception message.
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
    public class DownloaderFile : Downloader
    {
        #region Proprerties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"file"};

        #endregion

        #region Constructor

        public DownloaderFile(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel result;
            try
            {
                var source = string.Empty;
                // The C# literal is "file:" followed by two backslashes, so splitting on it turns
                // "file:\\C:\in\a.txt" into "C:\in\a.txt"; a path without that prefix is used
                // whole. An empty path leaves source empty, so File.Move throws and the catch
                // reports it.
                var uri = command.Model.Path.Split(new[] { "file:\\\\"}, StringSplitOptions.RemoveEmptyEntries);
                if (uri.Length > 0)
                {
                    source = uri[0];
                }

                Logger.GetLogger(this, "MiletiaLogger").Debug("DL source => {0}, DL dest => {1}", source, command.Model.TargetPath);

                File.Move(source, command.Model.TargetPath);
                result = command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this, "MiletiaLogger").Warn("Error during download file (File)", ex);
                result = new ModelError {Message = ex.Message};
            }

            return result;
        }

        #endregion
    }
}
