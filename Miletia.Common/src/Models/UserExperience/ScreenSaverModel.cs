using System;

namespace Miletia.Common.Models.UserExperience
{
    /// <summary>
    /// Command naming a single screensaver, identified by Name.
    /// </summary>
    [Serializable]
    public class ScreenSaverModel : IModelCommand
    {
        /// <summary>
        /// Message number and its parameters, as on the other command models.
        /// </summary>
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set; }
    }
}
