using System;
using System.Collections.Generic;
using System.IO;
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
    /// Handles "dist" paths: tries a peer-to-peer download through the manager first and falls back
    /// to a request to the parent.
    /// </summary>
    public class DownloaderDistributed : Downloader
    {
        /// <summary>
        /// The Adapter Common instance.
        /// </summary>
        private readonly AdapterCommon _common;

        /// <summary>
        /// Protocols list.
        /// </summary>
        private readonly IEnumerable<string> _protocols = new List<string>() { "dist" };
        public override IEnumerable<string> Protocols { get { return _protocols; } }

        /// <summary>
        /// Builds the <see>Downloader</see> uing an IExecutor instance.
        /// </summary>
        /// <param name="executor">An IExecutor instance.</param>
        public DownloaderDistributed(IExecutor executor, AdapterCommon adapterCommon)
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
            // Set from inside the completion callback, so a failed move is turned into an error
            // result after the wait loop ends.
            Exception exception = null;
            IModel response = null;
            // True only while a distributed download is in progress; the callback clears it when
            // the target file is missing, which ends the wait loop.
            bool inDist = false;
            if (command.Model != null)
            {
                IModelTransfer model = command.Model;
                TorrentManager.TorrentManager torrentManager = null;
                try
                {
                    torrentManager = TorrentManager.TorrentManager.GetInstance();
                    //se comprueba que los engines esten funcionando
                    if (AgentService.AgentConfiguration.FileTransferDistributedEnabled)
                    {
                        Logger.GetLogger(this).Info("[dist] Comprobando que los engines están funcionando");
                        if (!torrentManager.engineStarted())
                        {
                            Logger.GetLogger(this).Debug("[dist] Arrancamos manualmente los engines");
                            IAdapterUtils adapterUtils = AdapterFactory.GetInstance().GetUtils(AgentService);
                            _common.StartDistributedEngine(adapterUtils, false);
                        }
                        
                        //comienza a comportarse con todos los archivos
                        string[] segments = command.Model.Path.Split(new char[] { '/' });

                        //ruta temporal donde se guarda el fichero y se convierte a .torrent
                        string fullTorrentName = Path.Combine(TorrentManager.TorrentManager.TORRENT_TEMP_FOLDER_DEFAULT, segments[segments.Length - 1]) + "_temp.torrent";

                        // Throws for a relative or malformed path; the catch below then reports it
                        // as an error result.
                        Uri originUri = new Uri(command.Model.Path);
                        string urlManager = GetUrlManager();
                            // A false return means the manager could not serve the file, and the
                            // parent download below is used instead.
                            inDist = torrentManager.downloadTorrent(
                                    urlManager,
                                    fullTorrentName,
                                    AgentService.AgentConfiguration.LocalFolderPath,
                                    new TorrentManager.TorrentManager.TorrentEndedListener(delegate(string target)
                                    {
                                        Logger.GetLogger(this).Debug("[dist]-DownloaderDistributed: DOWNLOADED TARGET READY TO MOVE");
                                        if (!string.IsNullOrEmpty(target) && File.Exists(target))
                                        {
                                            Logger.GetLogger(this).Debug("[dist]-DownloaderDistributed: Exist target file");
                                            Logger.GetLogger(this).Debug("[dist]-DownloaderDistributed: Moving target file to ");
                                            MoveToDestination(model, target, out exception);
                                            // Assigned even when the move failed, so the loop
                                            // stops; the check after the finally block replaces it
                                            // with an error.
                                            response = model;

                                        }
                                        else
                                        {
                                            // Clearing this ends the wait loop with a null
                                            // response, which is what this method then returns.
                                            inDist = false;
                                        }
                                    }),
                                    originUri
                            );

                    }
                    Logger.GetLogger(this).Debug(exception);

                    // Also covers the case where distributed transfer is disabled, since inDist
                    // then stays false.
                    if (!inDist)
                    {
                        Logger.GetLogger(this).Info("[dist] Realizamos la descarga con la normal");
                        response = DownloadFileInUltron(command);
                    }
                        
                    //bucle de ejecucion
                    while (response == null && inDist)
                    {
                        Thread.Sleep(2000);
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
                finally
                {
                    // Stops the engine after every distributed download, so the next call must
                    // start it again.
                    if (torrentManager != null && AgentService.AgentConfiguration.FileTransferDistributedEnabled)
                    {
                        torrentManager.Stop();
                    }
                }
            }
            // A move failure takes priority over the model the callback set as the response.
            if (exception != null)
            {
                response = new ModelError
                {
                    Message = exception.Message
                };
            }
            return response;
        }

        /// <summary>
        /// retorna la url del manager tratada para el distribuido
        /// </summary>
        /// <returns></returns>
        public string GetUrlManager()
        {
            string managerHandlerUrl = AgentService.AgentConfiguration.ManagerHandlerURL.ToString().Replace("/" + AgentService.AgentConfiguration.ManagerHandlerPath, "");
            int lengthUrl = managerHandlerUrl.Length;
            if (managerHandlerUrl.EndsWith("/"))
            {
                // Drops one trailing slash so the port is appended straight after the host part.
                managerHandlerUrl = managerHandlerUrl.Remove(lengthUrl - 1, 1);
            }
            if (AgentService.AgentConfiguration.ManagerHandlerURL.IsDefaultPort)
                managerHandlerUrl = String.Format("{0}:{1}", managerHandlerUrl, AgentService.AgentConfiguration.ManagerHandlerURL.Port);
            return managerHandlerUrl;
        }

        /// <summary>
        /// PArche: No hay que hacer nada porque lo hace el manager
        /// </summary>
        /// <param name="model"></param>
        protected override void RenameToFinalName(IModelTransfer model)
        {

        }


        /// <summary>
        /// Metodo para mover el fichero al destino
        /// </summary>
        /// <param name="model"></param>
        /// <param name="target"></param>
        /// <param name="exception"></param>
        private void MoveToDestination(IModelTransfer model, string target, out Exception exception)
        {
            exception = null;
            try
            {
                Logger.GetLogger(this).Debug("[dist]TorrentManager move target to: " + model.TargetPath);
                // Throws if the destination already exists; the catch then removes the downloaded
                // copy.
                File.Move(target, model.TargetPath);
            }
            catch (Exception e)
            {
                exception = e;
                Logger.GetLogger(this).Error(e);
                // Borramos el fichero temporal descargado
                if (File.Exists(target))
                {
                    // Keeps a failed move from leaving a downloaded copy behind.
                    File.Delete(target);
                }   
            }
        }
        /// <summary>
        /// Mensaje que se muestra por el log cuando termina la descarga.
        /// </summary>
        /// <param name="model"></param>
        protected override void DownloadEnded(IModelTransfer model)
        {
            Logger.GetLogger(this).Info("Descarga ya finalizada");
        }
        /// <summary>
        /// Metodo que se ejecuta antes de empezar la descarga, cuando se terminen de hacer las comprobaciones comunes.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="targetFile"></param>
        protected override void PrepareDownload(IModelTransfer model, FileInfo targetFile)
        {

            //se hace en el mombre el cambio para que sirva el path en el manager
            model.Path = ReplacePath(model.Path);

            // An existing target means an earlier torrent entry for this file is removed before
            // the base checks run.
            if (targetFile.Exists)
            {
                //borrar torrent asociado de WG.
                TorrentManager.TorrentManager torrentManager = TorrentManager.TorrentManager.GetInstance();
                torrentManager.removeTorrentFile(model);
            }
            //comportamiento por defecto
            base.PrepareDownload(model, targetFile);
        }

        /// <summary>
        /// Metodo para peticion al padre.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private IModel DownloadFileInUltron(DownloadCommand command)
        {
            //se pone la ruta de la instalacion oempv2
            command.Model.TargetPath = command.Model.TargetPath.Remove(command.Model.TargetPath.LastIndexOf("/") + 1);

            //se hace en el mombre el cambio para que sirva el path en el manager
            command.Model.Path = ReplacePath(command.Model.Path);

            return AgentService.ExecuteCommand(command).ResponseValue;
        }

        /// <summary>
        /// Metodo para cambiar la ruta del fichero para que el manager localice el fichero
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string ReplacePath(string path)
        {
            string protocolAdapter = AgentService.AgentConfiguration.ManagerHandlerURL.Scheme;
            // Every "ultron" anywhere in the path is replaced, not only a leading scheme.
            return path.Replace("ultron",  protocolAdapter+ "://");
        }

    }
}
