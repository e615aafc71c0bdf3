/*
 * A named slider with an integer starting value, zero until set.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class Slider
    {
        public Int32 InitValue { get; set; }

        public String Name { get; set; }
    }
}
