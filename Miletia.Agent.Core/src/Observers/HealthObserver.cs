/*
 * Refreshes the device health snapshot on pulse ticks and reports it to the manager. Tick runs a
 * DeviceHealthCommand and stores the result in the shared AdapterCommon.DeviceHealthModel. It then
 * sends a DeviceStatus that pairs this model with the DeviceSecurityModel that SecurityObserver
 * last stored there. Tick returns false only when an exception was caught.
 */
using System;
using Miletia.Adapter.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Engine.Pulse;

namespace Miletia.Agent.Core.Observers
{
    public class HealthObserver : IPulseObserver
    {
        protected readonly AdapterCommon adapterCommon;
        protected readonly IExecutor agentService;

        public int Ratio { get; set; }
        public bool IsAvailable { get; set; }

        public HealthObserver(IExecutor service, IAdapterCommon adapterCommon)
        {
            Ratio = 720; // 1 hour
            // The cast throws InvalidCastException unless the given IAdapterCommon is an
            // AdapterCommon, because the models are set on the concrete type.
            this.adapterCommon = (AdapterCommon)adapterCommon;
            agentService = service;
            IsAvailable = true;
        }

        public bool Tick()
        {
            var result = false;
            IsAvailable = false;

            try
            {
                var response = agentService.ExecuteCommand(new DeviceHealthCommand
                {
                    Model = new DeviceHealthModel()
                });
                // Stores null when there is no response or its value is not a DeviceHealthModel,
                // so a failed reading replaces the previous snapshot.
                adapterCommon.DeviceHealthModel = response?.ResponseValue as DeviceHealthModel;
                // The manager keeps the device's health and security from the status it is sent.
                (agentService as IAgentService)?.Manager?.ManagerCommunication?.SendDeviceStatus(new DeviceStatus { Health = adapterCommon.DeviceHealthModel, Security = adapterCommon.DeviceSecurityModel });
                // True means the command ran and a send was attempted. Nothing is sent if the
                // executor is not an IAgentService or the manager chain is null.
                result = true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            finally
            {
                IsAvailable = true;
            }

            return result;
        }

        /// <summary>
        /// Logs an exception passed in from outside Tick and leaves IsAvailable unchanged.
        /// </summary>
        public void ExceptionCatched(Exception exception)
        {
            Logger.GetLogger(this).Error(exception);
        }
    }
}
