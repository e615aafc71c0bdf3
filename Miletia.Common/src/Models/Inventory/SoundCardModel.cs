/*
 * Holds a sound card's manufacturer, name, description and state as strings. As a HardwareModel,
 * it can sit in HardwareInformationModel's mixed list and be pulled out by type.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class SoundCardModel : HardwareModel
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string State { get; set; }
        public override string Message { get; set; }
    }
}
