namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Class that represents an agent ScreenSaver.
    /// </summary>
    [Serializable]
    public class ScreenSaverPoco : Entity
    {
        /// <summary>
        /// Get or set the screensaver name.
        /// </summary>
        public virtual string Name { get; set; }
    }
}
