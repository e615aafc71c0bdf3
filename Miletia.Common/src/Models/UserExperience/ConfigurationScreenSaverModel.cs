using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.UserExperience
{
    /// <summary>
    /// Screensaver configuration command, carrying the enabled flag, the timeout, the available
    /// screensavers and the active one. ScreensaverList is not created here and may arrive null.
    /// </summary>
    [Serializable]
    public class ConfigurationScreenSaverModel : IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }

        /// <summary>
        ///     Gets or Sets IsEnabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        ///     Gets or Sets Timeout
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        ///     Gets or Sets ScreensaverList
        /// </summary>
        public List<string> ScreensaverList { get; set; }

        /// <summary>
        ///     Gets or Sets ActiveScreensaver
        /// </summary>
        public string ActiveScreensaver { get; set; }
        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set; }
    }
}
