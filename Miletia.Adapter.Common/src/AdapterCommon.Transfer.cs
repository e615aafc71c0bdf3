using System;
using System.Globalization;
using System.IO;
using Miletia.Adapter.Common.Distributed;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;

namespace Miletia.Adapter.Common
{
    public partial class AdapterCommon : IAdapterConfiguration
    {
        /// <summary>
        /// Free space, in bytes, of the drive named by the model, or of the drive of the agent's
        /// local folder when none is named.
        /// </summary>
        private IModel FreeSpace(FreeSpaceCommand command)
        {
            FreeSpaceModel model = command.Model ?? new FreeSpaceModel();
            try
            {
                string drive = string.IsNullOrEmpty(model.DriveLetter)
                    ? Path.GetPathRoot(Path.GetFullPath(this.AgentService.AgentConfiguration.LocalFolderPath))
                    : model.DriveLetter;
                model.Size = new DriveInfo(drive).AvailableFreeSpace;
                // The manager keeps a response's message and parameters, not the model's Size.
                var size = model.Size.ToString(CultureInfo.InvariantCulture);
                model.Message = string.Format("{0} bytes free on {1}", size, drive);
                model.MessageParams = new[] { size, drive };
                command.Model = model;
                return model;
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this).Error(exception);
                return new ModelError { MessageNumber = 1, Message = exception.Message, MessageParams = new[] { exception.Message } };
            }
        }

        /// <summary>
        /// Starts the distributed (peer to peer) engine against the manager, once the network is up.
        /// </summary>
        public void StartDistributedEngine(IAdapterUtils adapterUtils, bool afterNetworkDown)
        {
            if (adapterUtils != null && !adapterUtils.GetIsNetworkAvailable())
            {
                Logger.GetLogger(this).Warn("Network unavailable, the distributed engine is not started");
                return;
            }

            DistributedEngine.Instance.Start(this.AgentService as IAgentService, this.GetUrlManager(), afterNetworkDown);
        }
    }
}
