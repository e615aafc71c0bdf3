/*
 * An entry in an engine queue, found by numeric Id or Guid and stamped with its queue time.
 */
using System;

namespace Miletia.Common.Manager.CustomTaskEngine
{
    public interface ICustomTaskEngineElement
    {
        int Id { get; set; }

        DateTime QueueTime { get; set; }

        Guid Identifier { get; set; }

        Guid FileIdentifier { get; }
    }
}
