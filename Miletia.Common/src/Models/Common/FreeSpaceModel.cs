using System;

namespace Miletia.Common.Models.Common
{    
    /// <summary>
    /// Reports the free space of one drive. The unit of Size is not defined here.
    /// </summary>
    [Serializable()]
    public class FreeSpaceModel : IModelCommand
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
        /// Taille de l'éspace libre
        /// </summary>
        public Double Size { get; set; }

        /// <summary>
        /// Lettre de lecteur dont on cherche l'éspace libre
        /// </summary>
        public String DriveLetter { get; set; }
    }
}
