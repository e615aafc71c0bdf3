/*
 * Serves download requests for file-scheme paths by moving an existing local file to the target
 * path, so afterwards the source is gone from its old location. Success returns the command's own
 * model, and any failure is logged and returned as a ModelError carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.P2P;
using Miletia.Common.Utils;
using Miletia.Common.Plugin;

namespace Miletia.Adapter.Common.Download
{
    public class DownloaderFile : Downloader
    {
        #region params

        public override IEnumerable<string> Protocols
        {
            get { return protocols; }
        }

        private readonly IEnumerable<string> protocols = new List<string> {"file"};

        #endregion

        #region constructor

        public DownloaderFile(IExecutor executor) : base(executor)
        {
        }

        #endregion

        #region methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel model = null;

            try
            {
                string source = string.Empty;
                // The literal is file: followed by two backslashes. With RemoveEmptyEntries,
                // "file:\\C:\in\a.bin" yields the single piece "C:\in\a.bin", and a path without
                // that prefix is kept whole.
                string[] sourceTab = command.Model.Path.Split(new[] {"file:\\\\"}, StringSplitOptions.RemoveEmptyEntries);

                // An empty Path gives no pieces, so source stays empty and the move below throws
                // into the ModelError branch.
                if (sourceTab.Length > 0)
                {
                    source = sourceTab[0];
                }

                Logger.GetLogger(this).Debug("DL source => {0}, DL dest => {1}", source, command.Model.TargetPath);
                // The two-argument File.Move throws when TargetPath already exists, which also
                // ends in a ModelError.
                File.Move(source, command.Model.TargetPath);
                model = command.Model;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("Error during download file (File)");
                Logger.GetLogger(this).Warn(ex);
                model = new ModelError {Message = ex.Message};
            }

            return model;
        }

        #endregion
    }
}
