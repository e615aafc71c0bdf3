using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One keyboard in the hardware inventory.
    /// </summary>
    [Serializable]
    public class KeyboardModel : HardwareModel
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string NbFunctionKeys { get; set; }
        public string Type { get; set; }
        public override string Message { get; set; }
    }
}
