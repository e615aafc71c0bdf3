/*
 * Turns objects into UTF-8 bytes of XStream XML and back. By default the XML text passes through
 * the Cryptography encryptor on the way out and its decryptor on the way in. Both one-argument
 * overloads choose the encrypted form, so bytes from Serialize must be read by DeSerialize with
 * the same crypt setting. Neither method throws: errors are logged, and an empty array or null is
 * returned instead.
 */
using System;
using System.IO;
using System.Text;
using Miletia.Common.Cryptography;
using Miletia.Common.Logging;
using Xstream.Core;

namespace Miletia.Common.Serialization
{
    public class XmlSerializer : ISerializer
    {
        /// <summary>
        ///     Serializes the specified object to stream.
        /// </summary>
        /// <param name="objectToSerialize">The object you wish to serialize.</param>
        /// <returns>MemoryStream containg the serialized object.</returns>
        public byte[] Serialize(object objectToSerialize)
        {
            return Serialize(objectToSerialize, true);
        }

        public byte[] Serialize(object objectToSerialize, bool crypt)
        {
            // Stays empty if any step fails, so callers get a zero-length array rather than an
            // exception.
            var buffer = new byte[0];

            try
            {
                string str = new XStream().ToXml(objectToSerialize);
                if(crypt)
                {
                    str = Cryptography.Cryptography.GetCryptography().Encrypt(str);
                }
                buffer = Encoding.UTF8.GetBytes(str);
            }
            catch(Exception exception)
            {
                Logger.GetLogger(this).Error("Error during serialization", exception);
            }

            return buffer;
        }

        /// <summary>
        ///     Deserializes the specified stream into an object.
        /// </summary>
        /// <param name="stream">The stream that is to be deserialized.</param>
        /// <returns></returns>
        public object DeSerialize(Stream stream)
        {
            return DeSerialize(stream, true);
        }

        public object DeSerialize(Stream stream, bool crypt)
        {
            object deserializedObject = null;

            try
            {
                // Disposing the reader also closes the caller's stream, so the stream cannot be
                // read again after this call.
                using(var streamReader = new StreamReader(stream))
                {
                    string xml = streamReader.ReadToEnd();
                    // Empty input returns null without calling the decryptor.
                    if(!string.IsNullOrEmpty(xml))
                    {
                        if(crypt)
                        {
                            xml = Cryptography.Cryptography.GetCryptography().Decrypt(xml);
                        }
                        deserializedObject = new XStream().FromXml(xml);
                    }
                }
            }
            catch(Exception exception)
            {
                Logger.GetLogger(this).Error("Error during deserialization", exception);
            }

            return deserializedObject;
        }
    }
}
