/*
 * Routes an upload command to the uploader that handles the protocol taken from the model's Path.
 * The constructor stores the executor first and then fills a protocol-to-uploader table from each
 * uploader's Protocols list. Only the HTTP uploader is registered, under "http" and "https". Do
 * checks the command and its model, derives the protocol, and hands the whole command to the
 * matching uploader. An exception from that uploader, a missing model or an unknown protocol
 * becomes a ModelError, but a null command makes Do return null.
 */
using System.Collections.Generic;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Adapter.Common.Upload
{
    public class UploadDispatcher : IAdapter<UploadCommand>
    {
        /// <summary>
        /// Keys are the lowercase protocol strings from each uploader; Dictionary.Add throws on a
        /// repeated key, so two registered uploaders cannot declare the same protocol.
        /// </summary>
        private readonly IDictionary<string, Uploader> uploaders = new Dictionary<string, Uploader>();

        public IExecutor AgentService { get; private set; }

        public UploadDispatcher( IExecutor executor)
        {
            AgentService = executor;
            // Must run after AgentService is set, because each uploader is built with it.
            LoadUploaders();
        }
        public bool IsAvailable() => true;

        public IModel Do(UploadCommand command)
        {
            IModel result = null;
            if (command != null)
            {
                IModelUpload model = command.Model;
                if (model != null)
                {
                    // An empty string comes back when no scheme can be found; it matches no key
                    // and falls to the unsupported-protocol error.
                    string protocol = GetProtocol(model);
                    Logger.GetLogger(this).Info("Use uploader for {0} protocol", protocol.ToUpper());
                    if (uploaders.ContainsKey(protocol))
                    {
                        Logger.GetLogger(this).Debug("Process upload for protocol => {0}", protocol.ToUpper());
                        try
                        {
                            result = uploaders[protocol].Do(command);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                            // Any exception thrown by the uploader is logged and replaced by an
                            // error model that carries a message but no MessageNumber.
                            result = new ModelError { Message = "Error during Archive command" };
                        }
                    }
                    else
                    {
                        result = new ModelError() { MessageNumber = (int)ModelError.ErrorEnum.AdapterProtocolError, Message = "This protocol is not supported" };
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Model of UploadCommand is null");
                    result = new ModelError() { MessageNumber = (int)ModelError.ErrorEnum.AdapterModelError, Message = "Model of UploadCommand is null" };
                }
            }
            else
            {
                // Result stays null here, so callers get null rather than an error model.
                Logger.GetLogger(this).Error("UploadCommand is null");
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
            foreach (string protocol in uploader.Protocols)
            {
                uploaders.Add(protocol, uploader);
            }
        }

        private string GetProtocol(IModelUpload model)
        {
            string protocol = string.Empty;
            if (!string.IsNullOrEmpty(model.Path))
            {
                // A UNC path such as "\\server\share\f" maps to "smb", which no registered
                // uploader declares, so it ends as unsupported.
                if (model.Path.StartsWith(@"\\"))
                {
                    protocol = "smb";
                }
                else
                {
                    int colonIndex = model.Path.IndexOf(':');
                    if (colonIndex > 1)
                    {
                        protocol = model.Path.Substring(0, colonIndex);
                    }
                }
            }
            return protocol.ToLower();
        }
    }
}
