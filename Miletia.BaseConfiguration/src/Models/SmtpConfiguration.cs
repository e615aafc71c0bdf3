/*
 * Holds SMTP settings that ConfigurationManager reads from app settings or the database, with
 * strings trimmed and unparsable numbers left at zero.
 */
namespace Miletia.BaseConfiguration.Models
{
    public class SmtpConfiguration
    {
        public string Host { get; set; }
        public ushort Port { get; set; }
        public bool UseSsl { get; set; }
        public string Login { get; set; }
        public string EncryptedPassword { get; set; }
        public uint Timeout { get; set; }
        public string Sender { get; set; }
    }
}
