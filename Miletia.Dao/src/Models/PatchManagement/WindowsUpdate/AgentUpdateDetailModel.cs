/*
 * Serializable grid row pairing an agent identifier and device name with a maximum download size.
 */
using System;
using Miletia.Dao.Grids;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    [Serializable]
    public class AgentUpdateDetailModel : IGridModel
    {
        public Guid AgentIdentifier { get; set; }
        public string DeviceName { get; set; }
        public long MaxDownloadSize { get; set; }
    }
}
