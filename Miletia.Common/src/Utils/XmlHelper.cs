using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// XML loading and XSL transformation of configuration files.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Loads the file; a missing file gives an empty document (no DocumentElement), never null.
        /// </summary>
        public static XmlDocument LoadXmlDocument(string path)
        {
            var document = new XmlDocument();
            if (File.Exists(path))
            {
                document.Load(path);
            }
            return document;
        }

        /// <summary>
        /// Transforms the XML file with the XSL file and returns the output text.
        /// </summary>
        public static string ApplyXSLTransformation(string xmlFile, string xslFile)
        {
            var document = new XmlDocument();
            document.Load(xmlFile);
            return ApplyXSLTransformation(document, xslFile);
        }

        public static string ApplyXSLTransformation(XmlDocument document, string xslFile)
        {
            var transform = new XslCompiledTransform();
            transform.Load(xslFile);
            using (var writer = new StringWriter())
            {
                transform.Transform(document, null, writer);
                return writer.ToString();
            }
        }
    }
}
