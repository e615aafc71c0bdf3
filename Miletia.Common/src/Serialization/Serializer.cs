using System.Xml;
using Newtonsoft.Json;

namespace Miletia.Common.Serialization
{
    /// <summary>
    /// Chooses the serializer of the agent exchanges: JSON when the content type names it,
    /// encrypted XML otherwise.
    /// </summary>
    public static class Serializer
    {
        public static ISerializer GetSerializer(string contentType = null)
        {
            if (contentType != null && contentType.ToLowerInvariant().Contains("json"))
            {
                return JsonSerializer.GetSerializer();
            }
            return new XmlSerializer();
        }

        /// <summary>
        /// Loads data into the document as XML under an element named rootName, each item of a
        /// list becoming an Item element, and returns that element.
        /// </summary>
        public static XmlNode XmlSerialize(XmlDocument document, string rootName, object data)
        {
            var xml = JsonConvert.DeserializeXmlNode(JsonConvert.SerializeObject(new { Item = data }), rootName);
            document.LoadXml(xml.OuterXml);
            return document.DocumentElement;
        }
    }
}
