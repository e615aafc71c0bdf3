using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Certificate lookup and PEM export (the broker configuration writes the server certificate as PEM files).
    /// </summary>
    public static class CertUtils
    {
        public static DateTime GetExpirationDate(this X509Certificate2 certificate)
        {
            return certificate.NotAfter;
        }

        /// <summary>
        /// Looks the thumbprint up in the named store of the local machine; null when absent.
        /// </summary>
        public static X509Certificate2 FindCertificateByThumbprint(string thumbprint, string storeName)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
                    .OfType<X509Certificate2>().FirstOrDefault();
            }
            catch (CryptographicException)
            {
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The certificate followed by its issuers up to the root, as far as the machine can build the chain.
        /// </summary>
        public static X509Certificate2Collection GetFullChain(X509Certificate2 certificate)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            var collection = new X509Certificate2Collection();
            foreach (var element in chain.ChainElements)
                collection.Add(element.Certificate);
            return collection;
        }

        public static void ExportToPem(X509Certificate2 certificate, FileInfo file)
        {
            ExportToPem(new X509Certificate2Collection(certificate), file);
        }

        public static void ExportToPem(X509Certificate2Collection certificates, FileInfo file)
        {
            var pem = new StringBuilder();
            foreach (var certificate in certificates)
                pem.Append(ToPem("CERTIFICATE", certificate.Export(X509ContentType.Cert)));
            File.WriteAllText(file.FullName, pem.ToString());
        }

        /// <summary>
        /// Writes the RSA private key as PKCS#1 PEM ("RSA PRIVATE KEY"); the key must be exportable.
        /// </summary>
        public static void ExportPrivateKey(X509Certificate2 certificate, FileInfo file)
        {
            var p = certificate.GetRSAPrivateKey().ExportParameters(true);
            var sequence = Concat(DerInteger(new byte[] { 0 }), DerInteger(p.Modulus), DerInteger(p.Exponent),
                DerInteger(p.D), DerInteger(p.P), DerInteger(p.Q), DerInteger(p.DP), DerInteger(p.DQ), DerInteger(p.InverseQ));
            File.WriteAllText(file.FullName, ToPem("RSA PRIVATE KEY", DerTag(0x30, sequence)));
        }

        private static string ToPem(string label, byte[] der)
        {
            return string.Format("-----BEGIN {0}-----\n{1}\n-----END {0}-----\n", label,
                Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n"));
        }

        private static byte[] DerInteger(byte[] value)
        {
            // Unsigned big-endian: drop leading zeros, then keep the value positive.
            var start = 0;
            while (start < value.Length - 1 && value[start] == 0)
                start++;
            var trimmed = value.Skip(start);
            if (value[start] >= 0x80)
                trimmed = new byte[] { 0 }.Concat(trimmed);
            return DerTag(0x02, trimmed.ToArray());
        }

        private static byte[] DerTag(byte tag, byte[] content)
        {
            byte[] length;
            if (content.Length < 0x80)
                length = new[] { (byte)content.Length };
            else
            {
                var bytes = Enumerable.Reverse(BitConverter.GetBytes(content.Length)).SkipWhile(b => b == 0).ToArray();
                length = new[] { (byte)(0x80 | bytes.Length) }.Concat(bytes).ToArray();
            }
            return Concat(new[] { tag }, length, content);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(b => b).ToArray();
        }
    }
}
