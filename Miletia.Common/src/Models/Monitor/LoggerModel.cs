using System;

namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// Log command carrying a level and a message text.
    /// </summary>
    [Serializable]
    public class LoggerModel : IModelCommand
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
        /// Severity of the logged message.
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// Text that is logged.
        /// </summary>
        public string Message { get; set; }
    }
}
