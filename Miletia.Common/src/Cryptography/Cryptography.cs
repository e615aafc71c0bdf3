using System.IO;
using System.Text;

namespace Miletia.Common.Cryptography
{
    /// <summary>
    /// Encryption of the agent exchanges, over the AES helpers of Utils.
    /// </summary>
    public class Cryptography : ICryptography
    {
        private static readonly Cryptography Instance = new Cryptography();

        public static ICryptography GetCryptography()
        {
            return Instance;
        }

        public string Encrypt(string str)
        {
            return Utils.Utils.EncryptString(str);
        }

        public string Decrypt(string str)
        {
            return Utils.Utils.DecryptString(str);
        }

        public Stream Encrypt(Stream stream)
        {
            return Transform(stream, Encrypt);
        }

        public Stream Decrypt(Stream stream)
        {
            return Transform(stream, Decrypt);
        }

        private static Stream Transform(Stream stream, System.Func<string, string> transform)
        {
            using (var reader = new StreamReader(stream))
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(transform(reader.ReadToEnd())));
            }
        }
    }
}
