/*
 * Holds one custom task engine queue element: identifiers, architecture flag, queue time, agent
 * version and per-web-guid acknowledgement flags.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Manager.CustomTaskEngine;

namespace Miletia.Manager.Queue
{
    public class VncDownloaderElement : ICustomTaskEngineElement
    {
        public int Id { get; set; }
        public bool Is64bit { get; set; }
        public DateTime QueueTime { get; set; }
        public Guid Identifier { get; set; }

        /// <summary>
        /// Dictionnaire web guid value par acquittement de l'élément
        /// </summary>
        public Dictionary<Guid, bool> WebGuidsAck { get; internal set; }

        public Version AgentVersion { get; set; }

        public Guid FileIdentifier { get; }

        public VncDownloaderElement()
        {
            // Fresh per instance and fixed after construction, since the property has no setter.
            FileIdentifier = Guid.NewGuid();
            // Starts empty, never null; other assemblies cannot replace it.
            WebGuidsAck = new Dictionary<Guid, bool>();
        }
    }
}
