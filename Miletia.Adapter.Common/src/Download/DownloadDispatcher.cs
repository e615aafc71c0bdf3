/*
 * Routes a download command to a protocol-specific downloader chosen from the model's path. The
 * constructor builds a table from protocol name to downloader, and every downloader gets the same
 * executor. Do asks GetProtocol for a lowercase protocol and forwards the whole command to the
 * matching downloader. An unknown protocol or a null model yields a ModelError. A null command, or
 * an exception thrown by the downloader, leaves the result null.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;

namespace Miletia.Adapter.Common.Download
{
    /// <summary>
    /// Dispatch download process treatment, to each downloader (http, ftp, file, ...)
    /// </summary>
    public class DownloadDispatcher : IAdapter<DownloadCommand>
    {
        /// <summary>
        /// Get or set the agent service.
        /// </summary>
        public IExecutor AgentService { get; private set; }

        /// <summary>
        /// Keys are the names each downloader reports in Protocols, so one instance can sit under
        /// several keys, as DownloaderHttp does for http and https.
        /// </summary>
        private readonly IDictionary<string, Downloader> downloaders = new Dictionary<string, Downloader>();

        public DownloadDispatcher(IExecutor executor, AdapterCommon adapterCommon)
        {
            // Must be set before LoadDownloaders runs, because every downloader is constructed
            // with this executor.
            AgentService = executor;

            /* Loads the downloaders */
            LoadDownloaders(adapterCommon);
        }

        /// <summary>
        /// Determine if this adapter is available in current context
        /// </summary>
        /// <returns>true if available</returns>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Does the specified download command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The IModel.</returns>
        public IModel Do(DownloadCommand command)
        {
            IModel result = null;
            if (command != null)
            {
                DownloadModel model = command.Model;
                if (model != null)
                {
                    string protocol = GetProtocol(model);

                    // GetProtocol returns an empty string rather than null when nothing matches,
                    // so the lookup below misses and the protocol error is returned.
                    Logger.GetLogger(this).Info("Use downloader for {0} protocol", protocol.ToUpper());
                    if (downloaders.ContainsKey(protocol))
                    {
                        Logger.GetLogger(this).Debug("Process download for protocol => {0}", protocol.ToUpper());
                        try
                        {
                            // The downloader's own Do runs the full download, rename and move
                            // sequence. An exception escaping it is only logged here, so the
                            // dispatcher then returns null.
                            result = downloaders[protocol].Do(command);
                        }
                        catch (Exception e)
                        {
                            Logger.GetLogger(this).Error(e);
                            Logger.GetLogger(this).Debug("Old Fatal Log on DownloadDispatcher");
                        }
                    }
                    else
                    {
                        result = new ModelError { MessageNumber = (int)ModelError.ErrorEnum.AdapterProtocolError, Message = "This protocol is not supported" };
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Model of DownloadCommand is null");
                    result = new ModelError { MessageNumber = (int)ModelError.ErrorEnum.AdapterModelError, Message = "Model of DownloadCommand is null" };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("DownloadCommand is null");
            }

            Logger.GetLogger(this).Debug("DownloadDispatcher result != null => " + (result != null));
            return result;
        }

        /// <summary>
        /// Load the downloaders
        /// </summary>
        /// <param name="adapterCommon"></param>
        private void LoadDownloaders(AdapterCommon adapterCommon)
        {
            AddDownloaders(new DownloaderHttp(AgentService));
            AddDownloaders(new DownloaderFtp(AgentService));
            AddDownloaders(new DownloaderSmb(AgentService));
            AddDownloaders(new DownloaderFile(AgentService));
            AddDownloaders(new DownloaderP2P(AgentService));
        }

        /// <summary>
        /// Add the downloader to the collection under all its supported protocol.
        /// </summary>
        /// <param name="downloader">The downloader.</param>
        private void AddDownloaders(Downloader downloader)
        {
            foreach (string protocol in downloader.Protocols)
            {
                // Dictionary.Add throws ArgumentException if two downloaders claim the same
                // protocol, so each protocol name must belong to a single downloader.
                downloaders.Add(protocol, downloader);
            }
        }

        /// <summary>
        /// P2P is chosen only when the model asks for it, the agent configuration enables it, and
        /// the path contains the authority of the manager handler URL. A path starting with two
        /// backslashes is taken as an SMB share; otherwise the text before the first colon is used.
        /// </summary>
        private string GetProtocol(IModelTransfer model)
        {
            string result = string.Empty;

            /* If the Path of the model targets the manager host then we've to use p2p */
            if (model.UseP2P && AgentService.AgentConfiguration.P2pStatus 
                && !string.IsNullOrWhiteSpace(model.Path) 
                && model.Path.Contains(AgentService.AgentConfiguration.ManagerHandlerURL.Authority))
            {
                result = "p2p";
            }
            else if (!string.IsNullOrEmpty(model.Path))
            {
                if (model.Path.StartsWith("\\\\"))
                {
                    result = "smb";
                }
                else
                {
                    var protocolIdx = model.Path.IndexOf(':');
                    if (protocolIdx > 1)
                    {
                        result = model.Path.Substring(0, protocolIdx);
                    }
                }
            }
            Logger.GetLogger(this).Debug("Set model protocol to {0}", result);
            // The model keeps the original case while the caller gets a lowercase key.
            // Downloader.Do compares this stored value with the returned model's protocol to see
            // whether another downloader took over.
            model.Protocol = result;
            return result.ToLower();
        }
    }
}
