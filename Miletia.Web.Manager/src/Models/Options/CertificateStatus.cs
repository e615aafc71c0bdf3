using System;

namespace Miletia.Web.Manager.Models.Options
{
    /// <summary>
    /// The state of the server certificate the web site is bound to, and whether to alert the user.
    /// </summary>
    public class CertificateStatus
    {
        public bool IsBound { get; set; }
        public bool IsValid { get; set; }
        public bool IsExpired { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool DisplayAlert { get; set; }
        public DateTime? NextAlertDate { get; set; }
    }

    /// <summary>
    /// One certificate of the machine store, as the certificates grid lists it.
    /// </summary>
    public class Certificate
    {
        public string Name { get; set; }
        public string Serial { get; set; }
        public bool Active { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int TotalDevices { get; set; }
        public int ConfiguredDevices { get; set; }
        public bool CanUpload { get; set; }
    }
}
