using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// The Action field alone decides what operation is requested.
    /// </summary>
    [Serializable()]
    public class UpdateAchieverModel : IModelCommand
    {
        public UpdateAchieverAction Action { get; set; }

        public Int32 MessageNumber { get; set; }

        /// <summary>
        /// Message à passer au progressetat
        /// </summary>
        public String Message { get; set; }

        /// <summary>
        /// Paramètres du message à passer au progressetat
        /// </summary>
        public String[] MessageParams { get; set; }
    }
}
