using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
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
            if (obj == null)
            {
                return null;
            }

            var bf = new BinaryFormatter();
            var ms = new MemoryStream();

            bf.Serialize(ms, obj);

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
            var binForm = new BinaryFormatter { Binder = new MiletiaBinder() };

            memStream.Write(arrBytes, 0, arrBytes.Length);
            memStream.Seek(0, SeekOrigin.Begin);
            return binForm.Deserialize(memStream);
        }

        /// <summary>
        /// Le byte[] vient du reseau (le datagramme d'enlistment du manager) : seuls les types des
        /// assemblies Miletia et les Guid qu'ils contiennent sont lus.
        /// </summary>
        private sealed class MiletiaBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(Guid).FullName)
                {
                    return typeof(Guid);
                }
                if (new AssemblyName(assemblyName).Name.StartsWith("Miletia."))
                {
                    return null;
                }
                throw new SerializationException("Unexpected type in a binary payload: " + typeName);
            }
        }
    }
}
