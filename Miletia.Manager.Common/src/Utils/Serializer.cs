/*
 * Builds an XML element named by name for any object. A dictionary gives one child per entry,
 * named by its key, and a list gives one child per item. Other values go through XmlSerializer,
 * falling back to one child per public property when that fails.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using Miletia.Manager.Common.Models.WebService;
using System.Collections.Generic;
using System.Reflection;

namespace Miletia.Manager.Common.Utils
{
    public class Serializer
    {
        public static XmlNode XmlSerialize(XmlDocument document, string name, object child)
        {
            XmlNode node = null;

            // Null and an empty string both become an element with an empty text node, written as
            // a start tag and an end tag.
            if (child == null || child as string == string.Empty)
            {
                node = document.CreateElement(name);
                node.AppendChild(document.CreateTextNode(string.Empty));
            }
            else if (child is IDictionary)
            {
                node = document.CreateElement(name);

                foreach (DictionaryEntry kvp in child as IDictionary)
                {
                    string key = kvp.Key.ToString();
                    XmlNode kvpNode = XmlSerialize(document, key, kvp.Value);
                    node.AppendChild(kvpNode);
                }
            }
            else if (child is IList || Extensions.Implements(child.GetType(), typeof(IList<>)))
            {
                node = document.CreateElement(name);

                IEnumerable items;
                if (child is IList)
                {
                    items = child as IList;
                }
                else
                {
                    items = child as IEnumerable;
                }

                foreach (object item in items)
                {
                    // Items take the parent name with one trailing "s" removed, so "Results" gives
                    // "Result" children. A name without a trailing "s" is used as it is.
                    XmlNode n = XmlSerialize(document, name.EndsWith("s") ? name.Remove(name.Length - 1) : name, item);
                    node.AppendChild(n);
                }
            }
            else
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(child.GetType());
                    XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace keeps XmlSerializer from
                    // adding its xsi and xsd namespace declarations.
                    namespaces.Add("", "");
                    MemoryStream stream = new MemoryStream();
                    serializer.Serialize(stream, child, namespaces);
                    stream.Flush();
                    stream.Seek(0, SeekOrigin.Begin);
                    // Loading replaces whatever the shared document held, which is why XMLExport
                    // calls RemoveAll afterwards.
                    document.Load(stream);
                    XmlNode root = document.DocumentElement;

                    // A scalar serialises to a root that holds only text. For example, 5 gives an
                    // int root with the text 5, and that text moves under an element with the
                    // wanted name.
                    if (root != null && root.ChildNodes.Count == 1 && root.FirstChild.NodeType == XmlNodeType.Text)
                    {
                        node = document.CreateElement(name);
                        node.AppendChild(root.FirstChild);
                    }
                    else if (root != null)
                    {
                        node = document.CreateElement(name);

                        // Children are cloned rather than moved. AppendChild would take each one
                        // out of root.ChildNodes, and the index loop would then skip every second
                        // child.
                        for (int index = 0; index < root.ChildNodes.Count; index++)
                        {
                            node.AppendChild(root.ChildNodes[index].Clone());
                        }
                    }
                }
                catch (Exception)
                {
                    // Runs when XmlSerializer cannot handle the type or its output fails to load.
                    // Each public property is then serialised recursively under its own name.
                    node = document.CreateElement(name);
                    foreach (PropertyInfo propertyInfo in child.GetType().GetProperties())
                    {
                        node.AppendChild(XmlSerialize(document, propertyInfo.Name, propertyInfo.GetValue(child, null)));
                    }
                }
            }

            return node;
        }
    }
}
