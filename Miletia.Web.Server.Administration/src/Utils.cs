/*
 * Reads the local machine's personal (My) certificate store and filters it by serial number. Each
 * lookup overload reopens the store through GetCertificates and then calls Find with validOnly set
 * to true.
 */
namespace Miletia.Web.Server.Administration
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    public static class Utils
    {
        public static X509Certificate2Collection GetCertificates(out string storeName)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                storeName = store.Name;
                // The collection is taken before the finally block closes the store. If the
                // constructor or Open throws, the exception propagates.
                return store.Certificates;
            }
            finally
            {
                store?.Close();
            }
        }

        public static bool HasCertificate(string serialNumber)
        {
            // Null, empty and whitespace-only serial numbers are all rejected with
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                throw new ArgumentNullException(nameof(serialNumber));
            }

            var certificates = GetCertificatesBySerialNumber(serialNumber);
            return certificates.Count > 0;
        }

        public static X509Certificate2Collection GetCertificatesBySerialNumber(string serialNumber)
        {
            // The store name is discarded.
            return GetCertificatesBySerialNumber(serialNumber, out string storeName);
        }

        public static X509Certificate2Collection GetCertificatesBySerialNumber(string serialNumber, out string storeName)
        {
            return GetCertificatesBySerialNumber(GetCertificates(out storeName), serialNumber);
        }

        public static X509Certificate2Collection GetCertificatesBySerialNumber(X509Certificate2Collection certificates, string serialNumber)
        {
            // Passing true keeps only certificates that pass validation, so a matching but invalid
            // certificate yields an empty collection.
            return certificates.Find(X509FindType.FindBySerialNumber, serialNumber, true);
        }
    }
}
