/*
 * Tuning values read by the engines: the queue's maximum size, how often cleanup runs, and how
 * long an item stays valid. The base engine multiplies CleanQueueTiming as minutes into a
 * millisecond timer interval.
 */
namespace Miletia.Common.Manager.CustomTaskEngine
{
    public interface ICustomTaskEngineSettings
    {
        /// <summary>
        /// Max elements in the queue
        /// </summary>
        int QueueSize { get; }

        /// <summary>
        /// Period between clean for items older than (QueueItemValidityTime)
        /// </summary>
        int CleanQueueTiming { get; }

        /// <summary>
        /// For a queue item, validity in minute
        /// </summary>
        int QueueItemValidityTime { get; }
    }
}
