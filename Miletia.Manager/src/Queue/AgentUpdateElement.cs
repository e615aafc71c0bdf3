/*
 * Queue element describing one agent update for the custom task engine: target OS, bitness and
 * version, plus a per-GUID acknowledgement map that starts empty.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Queue;

public class AgentUpdateElement : ICustomTaskEngineElement
{
    public int Id { get; set; }
    public bool Is64bit { get; set; }
    public DateTime QueueTime { get; set; }
    public Guid Identifier { get; set; }
    public Dictionary<Guid, bool> WebGuidsAck { get; internal set; }
    public Version AgentVersion { get; set; }
    public OSFamily OSFamily { get; set; }
    public Guid FileIdentifier { get; }

    public AgentUpdateElement()
    {
        WebGuidsAck = new Dictionary<Guid, bool>();
        // Each instance gets a new identifier here, and it cannot be changed afterwards.
        FileIdentifier = Guid.NewGuid();
    }
}
