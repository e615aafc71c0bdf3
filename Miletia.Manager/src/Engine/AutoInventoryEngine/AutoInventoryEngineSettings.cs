using Miletia.BaseConfiguration;
using Miletia.Common.Manager.CustomTaskEngine;

namespace Miletia.Manager.Engine.AutoInventoryEngine
{
    /// <summary>
    ///     Class AutoInventoryEngineSettings.
    ///     Implements the <see cref="ICustomTaskEngineSettings" />
    /// </summary>
    /// <seealso cref="AutoInventoryEngine" />
    public class AutoInventoryEngineSettings : ICustomTaskEngineSettings
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AutoInventoryEngineSettings" /> class.
        /// </summary>
        public AutoInventoryEngineSettings()
        {
            # region get from app.config

            // Each setting keeps its default below when the app setting is missing or not an
            // integer.
            if (int.TryParse(ConfigurationManager.AppSettings.Get(nameof(ConfigurationKeys.AutoInventoryQueueSize)),
                out var autoInventoryQueueSize))
            {
                QueueSize = autoInventoryQueueSize;
            }

            // MqttLoad caps how many devices one queue refill pulls from the database.
            if (int.TryParse(ConfigurationManager.AppSettings.Get(nameof(ConfigurationKeys.AutoInventoryMQTTLoad)),
                out var autoInventoryMqttLoad))
            {
                MqttLoad = autoInventoryMqttLoad;
            }

            // The priority limit is separate from QueueSize, so the two sub-queues can hold up to
            // 150 elements together with the defaults.
            if (int.TryParse(ConfigurationManager.AppSettings.Get(nameof(ConfigurationKeys.AutoInventoryPriorityQueueSize)), out var priorityQueueSize))
            {
                PriorityQueueSize = priorityQueueSize;
            }
            #endregion
        }

        /// <inheritdoc />
        /// <summary>
        ///     Returns the QueueSize value
        /// </summary>
        public int QueueSize { get; private set; } = 100;

        /// <inheritdoc />
        /// <summary>
        ///     Returns the CleanQueueTiming value
        /// </summary>
        public int CleanQueueTiming { get; private set; } = 10;

        /// <summary>
        ///     Returns the QueueItemValidityTime value, in minutes
        /// </summary>
        public int QueueItemValidityTime { get; private set; } = 15;

        /// <summary>
        /// Returns the priorityQueueSize value.
        /// </summary>
        public int PriorityQueueSize { get; private set; } = 50;

        /// <summary>
        /// Returns the MqttLoad value
        /// </summary>
        public int MqttLoad { get; private set; } = 40;
    }
}
