using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class SleepModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        /// <summary>
        /// Message à passer au progressetat
        /// </summary>
        public String Message { get; set; }

        /// <summary>
        /// Paramètres du message à passer au progressetat
        /// </summary>
        public String[] MessageParams { get; set; }

        /// <summary>
        /// Duration is an integer and its unit is not defined here.
        /// </summary>
        public Int32 Duration { get; set; }
    }
}
