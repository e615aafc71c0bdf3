using System;

namespace Miletia.Common.Models.UserExperience
{
    /// <summary>
    /// Boot screen image to set.
    /// </summary>
    [Serializable]
    public class ConfigurationBootScreenModel : ModelTransfer
    {
    }
}
