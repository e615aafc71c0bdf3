using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Miletia.Common.Serialization
{
    /// <summary>
    /// JSON serializer keeping the .NET type of each object, so that what it reads back is of the
    /// type written. With compress, the JSON text is gzipped.
    /// </summary>
    public class JsonSerializer : ISerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All
        };

        /// <summary>
        /// The text encoding of the serialized bytes.
        /// </summary>
        public Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public static ISerializer GetSerializer()
        {
            return new JsonSerializer();
        }

        public byte[] Serialize(object objectToSerialize)
        {
            return Serialize(objectToSerialize, false);
        }

        public byte[] Serialize(object objectToSerialize, bool compress)
        {
            var buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(objectToSerialize, Settings));
            if (!compress)
            {
                return buffer;
            }

            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(buffer, 0, buffer.Length);
                }
                return output.ToArray();
            }
        }

        public object DeSerialize(Stream stream)
        {
            return DeSerialize(stream, false);
        }

        public object DeSerialize(Stream stream, bool compress)
        {
            using (var reader = new StreamReader(compress ? new GZipStream(stream, CompressionMode.Decompress) : stream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject(reader.ReadToEnd(), Settings);
            }
        }
    }
}
