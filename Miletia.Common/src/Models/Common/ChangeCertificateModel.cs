using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// Command naming a certificate by its serial number, together with a target path.
    /// </summary>
    [Serializable()]
    public class ChangeCertificateModel : IModelCommand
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
        
        public String CertificateSerialNumber { get; set; }
        
        public String TargetPath { get; set; }
    }
}
