/*
 * Reads the agent update engine's tuning values from the application's appSettings once, in the
 * constructor, and falls back to built-in defaults when a key is missing or is not an integer.
 * Callers can only read the resulting properties. Cleanup timing, item validity and the Windows
 * and Linux update switches are fixed values that configuration cannot change.
 */
using System.Configuration;
using Miletia.Common.Manager.CustomTaskEngine;

namespace Miletia.Manager.Queue
{
    public class AgentUpdateEngineSettings: ICustomTaskEngineSettings
    {
        private readonly int TryInstallMaxDefault = 5;
        private readonly int NbFailureAllowedBeforeBlockingQueueDefault = 10;
        private readonly int QueueSizeDefault = 10;
        /// <summary>
        /// Upper bound for AgentUpdateQueueSize: a configured 80 becomes 50, 20 stays 20, and 50
        /// itself yields 50.
        /// </summary>
        private readonly int QueueSizeMax = 50;
        private readonly int MqttLoadDefault = 5;
        private readonly int BlockingTimeDefault = 2;

        public int QueueSize { get; private set; }

        public int MqttLoad { get; private set; }

        public int CleanQueueTiming => 15;

        public int QueueItemValidityTime => 45;

        public int TryInstallMax { get; private set; }

        public int NbFailureAllowedBeforeBlockingQueue { get; private set; }

        public int BlockingTimeAfterDeviceFailure { get; private set; }

        public bool WindowsUpdate => true;
        public bool LinuxUpdate => true;

        public AgentUpdateEngineSettings()
        {

            var updateExecutionMaxStr = ConfigurationManager.AppSettings.Get("AgentUpdateMaxDevicesFail");
            var  installErrorMaxStr = ConfigurationManager.AppSettings.Get("AgentUpdateMaxErrorByDevice");
            var queueSizeStr = ConfigurationManager.AppSettings.Get("AgentUpdateQueueSize");
            var queueMqttLoadStr = ConfigurationManager.AppSettings.Get("AgentUpdateMQTTLoad");
            var  blockingTimeStr = ConfigurationManager.AppSettings.Get("AgentUpdateBlockingTimeAfterFailure");

            // int.TryParse returns false for null, so an absent key takes the same default path as
            // a non-numeric one.
            if (int.TryParse(blockingTimeStr, out var blockingTime))
            {
                BlockingTimeAfterDeviceFailure = blockingTime;
            }
            else
            {
                BlockingTimeAfterDeviceFailure = BlockingTimeDefault;
            }

            if (int.TryParse(queueSizeStr, out var queueSize))
            {
                // Only the queue size is clamped, and only from above, so zero or negative
                // configured values pass through unchanged.
                QueueSize = queueSize < QueueSizeMax? queueSize: QueueSizeMax;
            }
            else
            {
                QueueSize = QueueSizeDefault;
            }
            if (int.TryParse(queueMqttLoadStr, out var queueMqttLoad))
            {
                MqttLoad = queueMqttLoad;
            }
            else
            {
                MqttLoad = MqttLoadDefault;
            }
            // TryInstallMax is read from the AgentUpdateMaxDevicesFail key, and
            // NbFailureAllowedBeforeBlockingQueue from AgentUpdateMaxErrorByDevice.
            if (int.TryParse(updateExecutionMaxStr, out var updateExecutionMax))
            {
                TryInstallMax = updateExecutionMax;
            }
            else
            {
                TryInstallMax = TryInstallMaxDefault;
            }

            if (int.TryParse(installErrorMaxStr, out var installErrorMax))
            {
                NbFailureAllowedBeforeBlockingQueue = installErrorMax;
            }
            else
            {
                NbFailureAllowedBeforeBlockingQueue = NbFailureAllowedBeforeBlockingQueueDefault;
            }
        }
    }
}
