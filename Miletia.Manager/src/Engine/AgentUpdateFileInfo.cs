/*
 * Mutable property holder with no logic or validation, pairing a Version and an integer id with a
 * file name and two independent flags.
 */
using System;

namespace Miletia.Manager.Engine
{
    public class AgentUpdateFileInfo
    {
        /// <summary>
        /// Null until assigned, because no default is set.
        /// </summary>
        public Version AgentVersion { get; set; }
        public int FileId { get; set; }
        public string FileName { get; set; }
        public bool Selected { get; set; }
        public bool Downloading { get; set; }
    }
}
