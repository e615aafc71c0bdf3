/*
 * Serves as the base for protocol-specific uploaders, with one shared Do that validates the
 * request and then calls the subclass's UploadFile. Subclasses list their protocols in Protocols,
 * which the dispatcher uses as lookup keys. Do refuses to upload when the agent reports itself as
 * a local server, and it sets TLS 1.2 before the transfer starts. Exceptions thrown by UploadFile
 * come back as an error model that carries the exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using CommonUtils = Miletia.Common.Utils.Utils;

namespace Miletia.Adapter.Common.Upload
{
    public abstract class Uploader : IAdapter<UploadCommand>
    {
        public IExecutor AgentService { get; private set; }

        /// <summary>
        /// The dispatcher looks these up after lowercasing the path's scheme, so entries must be
        /// lowercase to be reachable.
        /// </summary>
        public abstract IEnumerable<string> Protocols { get; }

        /// <summary>
        /// Constructor. 
        /// </summary>
        protected Uploader( IExecutor executor)
        {
            AgentService = executor;
        }

        /// <summary>
        /// The method <see cref="IsAvailable"/> indicates if the adapter is available
        /// </summary>
        public bool IsAvailable() => true;

        public IModel Do(UploadCommand command)
        {
            if (command != null)
            {
                // Uploads only run when the agent is not a local server; otherwise error 1056786
                // is returned.
                if (!AgentService.AgentInfo.IsLocalServer)
                {
                    // Runs before UploadFile so that every request made there uses the ensured TLS
                    // 1.2 protocol.
                    CommonUtils.EnsureSecurityProtocol(SecurityProtocolType.Tls12);

                    try
                    {
                        // command.Model is passed unchecked; the subclass decides what a null
                        // model means.
                        return UploadFile(command.Model);
                    }
                    catch (Exception ex)
                    {
                        IModel model = CommonUtils.CreateModelError(1056787, ex.Message);
                        Logger.GetLogger(this).Error(model.Message, ex);
                        return model;
                    }
                }
                else
                {
                    IModel model= CommonUtils.CreateModelError(1056786);
                    Logger.GetLogger(this).Error(model.Message);
                    return model;
                }
            }
            else
            {
                IModel model= CommonUtils.CreateModelError(1056785);
                Logger.GetLogger(this).Error(model.Message);
                return model;
            }
        }

        /// <summary>
        /// Returns the updated model or an error model; anything it throws is turned into error
        /// 1056787 by Do.
        /// </summary>
        protected abstract IModel UploadFile(UploadModel model);

    }
}
