namespace Miletia.Common.Utils
{
    /// <summary>
    /// Hash algorithms used for thumbprints and checksums.
    /// </summary>
    public enum HashAlgorithmType
    {
        Md5,
        Sha1,
        Sha256,
        Sha384,
        Sha512,
        SHA256 = Sha256
    }
}
