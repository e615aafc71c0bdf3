using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One video card in the hardware inventory; Memory is free text.
    /// </summary>
    [Serializable]
    public class VideoCardModel : HardwareModel
    {
        public string Manufacturer { get; set; }
        public string Chipset { get; set; }
        public string Description { get; set; }
        public string Memory { get; set; }
        public string Name { get; set; }
        public string Resolution { get; set; }
        public override string Message { get; set; }
    }
}
