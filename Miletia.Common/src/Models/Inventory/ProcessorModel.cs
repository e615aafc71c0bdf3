/*
 * Describes one processor found by hardware inventory. Like the other HardwareModel subtypes, it
 * overrides Message and keeps every detail, speed and number included, as a string.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class ProcessorModel : HardwareModel
    {
        public string Type { get; set; }
        public string CpuSpeed { get; set; }

        public string Number { get; set; }
        public string Architecture { get; set; }

        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public override string Message { get; set; }

        public string Id { get; set; }
    }
}
