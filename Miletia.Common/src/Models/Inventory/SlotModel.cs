/*
 * Holds a slot's name, description and Informations text as a HardwareModel subtype, overriding
 * Message like its siblings.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class SlotModel : HardwareModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Informations { get; set; }
        public override string Message { get; set; }
    }
}
