using System.Collections.Generic;
using System.Net;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Communication;
using Miletia.Common.Models;
using Miletia.Toolkit.Logging;

namespace Miletia.FileTransfer.Upload
{
    public abstract class Uploader : IAdapter<UploadCommand>
    {
        public IExecutor AgentService { get; private set; }

        protected Uploader(IExecutor executor)
        {
            AgentService = executor;
        }

        public abstract IEnumerable<string> Protocols { get; }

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
        /// Do upload process
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IModel Do(IModelUpload model)
        {
            IModel result = null;
            if (model != null)
            {
                ServicePointManager.ServerCertificateValidationCallback += TransportHttp.ValidateRemoteCertificate;
                UploadFile(model);
                ServicePointManager.ServerCertificateValidationCallback -= TransportHttp.ValidateRemoteCertificate;
            }
            else
            {
                Logger.GetLogger(this).Error("Model of UploadCommand is null");
                result = new ModelError
                {
                    MessageNumber = (int)ModelError.ErrorEnum.CommandModelError,
                    Message = "Model of UploadCommand is null"
                };
            }
            if (result == null)
            {
                result = model;
            }
            Logger.GetLogger(this).Debug("Upload process terminated. result != null => " + (result != null));
            return result;
        }

        /// <summary>
        /// Upload file to ressource
        /// Need to be implement on all kind of files upload process
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected abstract bool UploadFile(IModelUpload command);
    }
}
