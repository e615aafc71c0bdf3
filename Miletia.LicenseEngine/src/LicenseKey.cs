/*
 * Serializable holder that pairs license bytes with a signature, an encryption block, an RSA
 * public key and the MAC addresses the license allows.
 */
using System;
using System.Security.Cryptography;
using Miletia.LicenseEngine.Models;

namespace Miletia.LicenseEngine
{
    [Serializable]
    public class LicenseKey
    {
        public byte[] License { get; set; }
        public byte[] Signature { get; set; }
        public byte[] Encryption { get; set; }
        public RSAParameters PublicKey { get; set; }
        public MacAddressInfo[] AllowedMacAddresses { get; set; }
    }
}
