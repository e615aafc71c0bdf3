/*
 * Holds a tape drive's manufacturer, caption, description, name, media type, size and id, all as
 * strings, so Size has no unit or numeric check here. It overrides Message as every HardwareModel
 * subtype shown does.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class TapeDriveModel : HardwareModel
    {
        public string Manufacturer { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string MediaType { get; set; }
        public string Size { get; set; }
        public string Id { get; set; }
        public override string Message { get; set; }
    }
}
