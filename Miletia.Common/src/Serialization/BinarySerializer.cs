/*
 * Converts objects to byte arrays and back with the framework's BinaryFormatter, using a fresh
 * in-memory stream for each call.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Miletia.Common.Serialization
{
    public static class BinarySerializer
    {
        /// <summary>
        /// Convrti un objet srialisable en byte[]
        /// </summary>
        /// <param name="obj">Objet  srialiser</param>
        /// <returns>byte[] reprsentant l'objet srialis</returns>
        public static byte[] ObjectToByteArray(object obj)
        {
            // A null object yields null rather than an empty array.
            if (obj == null)
            {
                return null;
            }

            var bf = new BinaryFormatter();
            var ms = new MemoryStream();

            bf.Serialize(ms, obj);

            // ToArray returns all written bytes, whatever the stream position is.
            return ms.ToArray();
        }

        /// <summary>
        /// Deserialization d'un byte[] via BinarySerialization
        /// </summary>
        /// <param name="arrBytes">byte[] objet  Deserializer</param>
        /// <returns>L'objet Deserializer</returns>
        public static object ByteArrayToObject(byte[] arrBytes)
        {
            var memStream = new MemoryStream();
            var binForm = new BinaryFormatter();

            // The bytes are written and the position is rewound to 0 before deserializing. Unlike
            // in ObjectToByteArray, a null array throws here when its Length is read.
            memStream.Write(arrBytes, 0, arrBytes.Length);
            memStream.Seek(0, SeekOrigin.Begin);
            return binForm.Deserialize(memStream);
        }
    }
}
