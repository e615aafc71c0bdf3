/*
 * A ModelList of DisplayMode items with no members of its own.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationDisplayModel : ModelList<DisplayMode>
    {
    }
}
