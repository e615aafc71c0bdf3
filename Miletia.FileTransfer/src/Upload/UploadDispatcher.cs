using System;
using System.Collections.Generic;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Upload
{
    public class UploadDispatcher : IAdapter<UploadCommand>
    {
        public IExecutor AgentService { get; private set; }

        private readonly IDictionary<string, Uploader> _uploaders = new Dictionary<string, Uploader>();


        public UploadDispatcher(IExecutor executor)
        {
            AgentService = executor;

            LoadUploaders();
        }

        /// <summary>
        /// Flag value returned by IsAvailable() for determining whether ot not the transport is ready to deliver the response.
        /// </summary>
        public bool IsAvailable()
        {
            // All plugins should be able to do their job
            return true;
        }

        public IModel Do(UploadCommand command) => Do(command?.Model);

        /// <summary>
        /// Use the uploader for the model
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IModel Do(IModelUpload model)
        {
            IModel result;
            if (model != null)
            {
                var protocol = GetProtocol(model);
                Logger.GetLogger(this).Info("Use uploader for {0} protocol", protocol.ToUpper());
                if (_uploaders.ContainsKey(protocol))
                {
                    Logger.GetLogger(this).Debug("Process upload for protocol => {0}", protocol.ToUpper());
                    try
                    {
                        result = _uploaders[protocol].Do(model);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Error("Error while processing archive command", ex);
                        result = new ModelError
                        {
                            Message = "Error during Archive command"
                        };
                    }
                }
                else
                {
                    result = new ModelError
                    {
                        MessageNumber = (int) ModelError.ErrorEnum.AdapterProtocolError,
                        Message = "This protocol is not supported"
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of UploadCommand is null");
                result = new ModelError
                {
                    MessageNumber = (int)ModelError.ErrorEnum.AdapterModelError,
                    Message = "Model of UploadCommand is null",
                };
            }
            Logger.GetLogger(this).Debug("UploadDispatcher result != null => " + (result != null));
            return result;
        }

        private void LoadUploaders()
        {
            AddUploaders(new UploaderHttp(AgentService));
        }

        private void AddUploaders(Uploader uploader)
        {
            foreach (var protocol in uploader.Protocols)
            {
                _uploaders.Add(protocol, uploader);
            }
        }

        /// <summary>
        /// Detect the protocol used in the upload path of the model
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private string GetProtocol(IModelUpload model)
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
            return protocol.ToLower();
        }
    }
}
