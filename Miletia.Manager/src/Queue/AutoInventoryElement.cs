/*
 * Holds one queued auto-inventory entry for the custom task engine. FileIdentifier has no setter
 * and is always Guid.Empty, and WebGuidsAck starts empty so callers can record acknowledgement
 * flags without a null check.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Manager.CustomTaskEngine;

namespace Miletia.Manager.Queue
{
    public class AutoInventoryElement : ICustomTaskEngineElement
    {
        public int Id { get; set; }

        public DateTime QueueTime { get; set; }

        public Guid Identifier { get; set; }

        public Dictionary<Guid, bool> WebGuidsAck { get; internal set; }

        public Version AgentVersion { get; set; }

        public Guid FileIdentifier { get; }

        public bool HighPriority { get; set; }

        public AutoInventoryElement()
        {
            FileIdentifier = Guid.Empty;
            WebGuidsAck = new Dictionary<Guid, bool>();
        }

    }
}
