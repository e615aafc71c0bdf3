using System;
using System.Collections.Generic;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Download
{
    public class DownloadDispatcher : IAdapter<DownloadCommand>
    {
        public IExecutor AgentService { get; private set; }

        private readonly IDictionary<string, Downloader> _downloaders = new Dictionary<string, Downloader>();

        public DownloadDispatcher(IExecutor executor, IAdapterCommon adapterCommon)
        {
            AgentService = executor;

            LoadDownloaders(adapterCommon);
        }

        /// <summary>
        /// Flag value returned by IsAvailable() for determining whether ot not the transport is ready to deliver the response.
        /// </summary>
        public bool IsAvailable()
        {
            // All plugins should be able to do their job
            return true;
        }

        /// <summary>
        /// Use the downloader for the command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public IModel Do(DownloadCommand command)
        {
            IModel result = null;
            if (command != null)
            {
                var model = command.Model;
                if (model != null)
                {
                    var protocol = GetProtocol(model);
                    Logger.GetLogger(this).Info("Use downloader for {0} protocol", protocol.ToUpper());
                    if (_downloaders.ContainsKey(protocol))
                    {
                        Logger.GetLogger(this).Debug("Process download for protocol => {0}", protocol.ToUpper());
                        try
                        {
                            result = _downloaders[protocol].Do(command);
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(this).Error("Error while doing Download command", ex);
                        }
                    }
                    else
                    {
                        result = new ModelError
                        {
                            MessageNumber = (int)ModelError.ErrorEnum.AdapterProtocolError,
                            Message = "This protocol is not supported"
                        };
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Model of DownloadCommand is null");
                    result = new ModelError()
                    {
                        MessageNumber = (int)ModelError.ErrorEnum.AdapterModelError,
                        Message = "Model of DownloadCommand is null"
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("DownloadCommand is null");
            }
            Logger.GetLogger(this).Debug("DownloadDispatcher result != null => " + (result != null));
            return result;
        }

        private void LoadDownloaders(IAdapterCommon adapterCommon)
        {
            AddDownloaders(new DownloaderHttp(AgentService));
            AddDownloaders(new DownloaderFtp(AgentService));
            AddDownloaders(new DownloaderSmb(AgentService));
            AddDownloaders(new DownloaderFile(AgentService));
            AddDownloaders(new DownloaderMagnet(AgentService, adapterCommon));
            AddDownloaders(new DownloaderDistributed(AgentService, adapterCommon));
        }

        private void AddDownloaders(Downloader downloader)
        {
            foreach (var protocol in downloader.Protocols)
            {
                _downloaders.Add(protocol, downloader);
            }
        }

        /// <summary>
        /// Detect the protocol used in the download path of the model
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private string GetProtocol(IModelTransfer model)
        {
            var protocol = string.Empty;

            Logger.GetLogger(this).Debug("model.Path => {0}", model.Path);
            if (!string.IsNullOrEmpty(model.Path))
            {
                if (model.Path.StartsWith("\\\\"))
                {
                    protocol = "smb";
                }
                else
                {
                    var colonPos = model.Path.IndexOf(':');
                    if (colonPos > 1)
                    {
                        protocol = model.Path.Substring(0, colonPos);
                    }
                }
            }
            Logger.GetLogger(this).Debug("Set model protocol to {0}", protocol);
            model.Protocol = protocol;
            return protocol.ToLower();
        }
    }
}
