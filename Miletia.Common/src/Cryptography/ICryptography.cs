/*
 * Paired encrypt and decrypt operations, one pair for streams and one for strings.
 */
using System.IO;

namespace Miletia.Common.Cryptography
{
    public interface ICryptography
    {

        Stream Encrypt(Stream stream);
        string Encrypt(string str);

        Stream Decrypt(Stream stream);
        string Decrypt(string str);
    }
}
