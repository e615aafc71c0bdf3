using System;
using System.Collections.Generic;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;

namespace Miletia.Adapter.Common.Download
{
    /// <summary>
    /// Handles "magnet" links through the shared torrent engine and waits for the engine to report
    /// completion.
    /// </summary>
    public class DownloaderMagnet : Downloader
    {
        /// <summary>
        /// The Adapter Common instance.
        /// </summary>
        private readonly AdapterCommon _common;

        /// <summary>
        /// Protocols list.
        /// </summary>
        private readonly IEnumerable<string> _protocols = new List<string>() { "magnet" };
        public override IEnumerable<string> Protocols { get { return _protocols; } }

        /// <summary>
        /// Builds the <see>Downloader</see> uing an IExecutor instance.
        /// </summary>
        /// <param name="executor">An IExecutor instance.</param>
        public DownloaderMagnet(IExecutor executor, AdapterCommon adapterCommon)
            : base(executor)
        {
            _common = adapterCommon;
        }

        /// <summary>
        /// Descarga un fichero y lo guarda en la ruta indicada
        /// </summary>
        /// <param name="command">Command hace referencia a la tarea que se pretende ejecutar (Donwload, Copy, MoveFile, etc)</param>
        /// <returns>Model hace referencia al "resultado" que se estipula de ejecutar un "Command"</returns>
        protected override IModel DownloadFile(DownloadCommand command)
        {
            IModel response = null;
            IModelTransfer model = command.Model;

            TorrentManager.TorrentManager torrentManager = TorrentManager.TorrentManager.GetInstance();
            try
            {
                // The engine may have been stopped by a distributed download, so it is started
                // again on demand.
                if (!torrentManager.engineStarted())
                {
                    IAdapterUtils adapterUtils = AdapterFactory.GetInstance().GetUtils(AgentService);
                    _common.StartDistributedEngine(adapterUtils, false);
                }
                ManualResetEvent ended = new ManualResetEvent(false);
                torrentManager.downloadMagnet(model, new TorrentManager.TorrentManager.TorrentEndedListener(delegate(string target)
                {
                    // Any callback counts as success, even when the target is empty or missing.
                    response = command.Model;
                    ended.Set();
                }));
                // Polls every 2 s with no timeout while the engine runs; stopping the engine stops
                // its torrents, so the callback can no longer come and the wait ends with an error.
                while (!ended.WaitOne(2000) && torrentManager.engineStarted())
                {
                }
                if (!ended.WaitOne(0))
                {
                    response = new ModelError
                    {
                        Message = "The torrent engine was stopped before the magnet download ended"
                    };
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                response = new ModelError
                {
                    Message = e.Message
                };
            }

            return response;
        }
        /// <summary>
        /// PArche: No hay que hacer nada porque lo hace el manager
        /// </summary>
        /// <param name="model"></param>
        protected override void RenameToFinalName(IModelTransfer model)
        {
            // Nothing is renamed here; the downloaded file stays where the engine wrote it.
            Logger.GetLogger(this).Debug("[dist]DownloaderMagnet: No se hace ningun movimiento del fichero descargado");
        }
    }
}
