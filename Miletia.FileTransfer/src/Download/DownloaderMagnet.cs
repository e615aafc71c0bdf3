/*
 * Downloads "magnet" links through the shared DistributedEngine. The link is registered with a
 * callback that sets the result to the command's model, and the calling thread sleeps in
 * two-second steps until that happens. Exceptions while adding the link are logged and returned as
 * a ModelError.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.FileTransfer.Distributed;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloaderMagnet : Downloader
    {
        #region Propeties

        public override IEnumerable<string> Protocols { get; } = new List<string> {"magnet"};

        #endregion

        #region Constructors

        public DownloaderMagnet(IExecutor executor, IAdapterCommon adapterCommon) : base(executor)
        {
        }


        #endregion

        #region Methods

        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel result = null;

            var model = command.Model;
            var distributedEngine = DistributedEngine.Instance;

            try
            {
                _ = distributedEngine.Started;

                // The callback ignores the file name it receives and marks the download complete
                // by setting result.
                distributedEngine.AddMagnetLink(model, (filename) =>
                {
                    result = command.Model;
                });


                // The loop ends only when the callback sets result; no timeout is applied.
                while(result == null)
                {
                    Thread.Sleep(2000);
                }
            }
            catch (Exception err)
            {
                Logger.GetLogger(this, "MiletiaLogger").Error("Error while adding magnet link", err);
                result = new ModelError{Message = err.Message};
            }
            
            return result;
        }

        /// <summary>
        /// Only logs; the model's Name is left as it is.
        /// </summary>
        protected override void RenameToFinalName(IModelTransfer model)
        {
            Logger.GetLogger(this, "MiletiaLogger").Debug("Rename downloaded file");
        }

        #endregion
    }
}
