/*
 * Turns objects into bytes and reads them back from a stream; an overload of each takes a crypt
 * flag.
 */
using System.IO;

namespace Miletia.Common.Serialization
{
    public interface ISerializer
    {
        byte[] Serialize(object objectToSerialize);
        byte[] Serialize(object objectToSerialize, bool crypt);

        object DeSerialize(Stream stream);
        object DeSerialize(Stream stream,bool crypt);
    }
}
