using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// Speed limits for direct transfers, split into per-transfer and global values, each for
    /// download and upload. Units are not defined here.
    /// </summary>
    [Serializable()]
    public class FileTransferConfigurationModel : IModelCommand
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
 
        public Int32 DirectSpeedDownloadLimit { get; set; }
        
        public Int32 DirectSpeedUploadLimit { get; set; }
        
        public Int32 DirectGlobalSpeedDownloadLimit { get; set; }
        
        public Int32 DirectGlobalSpeedUploadLimit { get; set; }
    }
}
