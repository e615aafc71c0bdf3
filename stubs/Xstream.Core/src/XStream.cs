// Replacement for the Xstream.Core library, written for this project from its callers
// (Miletia.Common.Serialization.XmlSerializer): only ToXml and FromXml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Xstream.Core
{
    /// <summary>
    ///     XStream-style serializer: an object becomes an element named after its type holding one
    ///     element per field (auto-properties under the property name), lists and arrays one element
    ///     per item, dictionaries one entry element per pair. A class attribute names the type where
    ///     it differs from the declared one, null="true" marks nulls, and id/reference attributes keep
    ///     shared and cyclic references. FromXml rebuilds the same graph.
    /// </summary>
    public class XStream
    {
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public string ToXml(object value)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = false };
            using(XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                new Writer(writer).Write(value == null ? "null" : ElementName(value.GetType()), value, typeof(object));
            }
            return builder.ToString();
        }

        public object FromXml(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            using(XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { CheckCharacters = false }))
            {
                document.Load(reader);
            }
            return new Reader().Read(document.DocumentElement, typeof(object));
        }

        private sealed class Writer
        {
            private readonly XmlWriter _xml;
            private readonly Dictionary<object, int> _ids = new Dictionary<object, int>(new IdentityComparer());

            public Writer(XmlWriter xml)
            {
                _xml = xml;
            }

            public void Write(string name, object value, Type declared)
            {
                _xml.WriteStartElement(name);
                if(value == null)
                {
                    _xml.WriteAttributeString("null", "true");
                    _xml.WriteEndElement();
                    return;
                }
                Type type = value.GetType();
                if(type != declared && type != Nullable.GetUnderlyingType(declared))
                {
                    _xml.WriteAttributeString("class", TypeName(type));
                }
                if(IsSimple(type))
                {
                    _xml.WriteString(ToText(value));
                    _xml.WriteEndElement();
                    return;
                }
                if(!type.IsValueType)
                {
                    int id;
                    if(_ids.TryGetValue(value, out id))
                    {
                        _xml.WriteAttributeString("reference", id.ToString(CultureInfo.InvariantCulture));
                        _xml.WriteEndElement();
                        return;
                    }
                    _ids.Add(value, id = _ids.Count + 1);
                    _xml.WriteAttributeString("id", id.ToString(CultureInfo.InvariantCulture));
                }
                if(type.IsArray)
                {
                    foreach(object item in (Array)value)
                    {
                        WriteItem(item, type.GetElementType());
                    }
                }
                else if(value is IDictionary)
                {
                    Type[] types = ItemTypes(type, typeof(IDictionary<,>));
                    foreach(DictionaryEntry entry in (IDictionary)value)
                    {
                        _xml.WriteStartElement("entry");
                        WriteItem(entry.Key, types[0]);
                        WriteItem(entry.Value, types[1]);
                        _xml.WriteEndElement();
                    }
                }
                else if(value is IList)
                {
                    foreach(object item in (IList)value)
                    {
                        WriteItem(item, ItemTypes(type, typeof(IList<>))[0]);
                    }
                }
                else
                {
                    foreach(KeyValuePair<string, FieldInfo> field in Fields(type))
                    {
                        Write(field.Key, field.Value.GetValue(value), field.Value.FieldType);
                    }
                }
                _xml.WriteEndElement();
            }

            private void WriteItem(object item, Type declared)
            {
                Write(item == null ? "null" : ElementName(item.GetType()), item, declared);
            }
        }

        private sealed class Reader
        {
            private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

            public object Read(XmlElement element, Type declared)
            {
                if(element.GetAttribute("null") == "true")
                {
                    return null;
                }
                string reference = element.GetAttribute("reference");
                if(reference.Length > 0)
                {
                    return _objects[reference];
                }
                string className = element.GetAttribute("class");
                Type type = className.Length > 0 ? ResolveType(className) : Nullable.GetUnderlyingType(declared) ?? declared;
                if(IsSimple(type))
                {
                    return FromText(type, element.InnerText);
                }
                List<XmlElement> children = element.ChildNodes.OfType<XmlElement>().ToList();
                object result = type.IsArray ? Array.CreateInstance(type.GetElementType(), children.Count) : Create(type);
                if(element.HasAttribute("id"))
                {
                    _objects[element.GetAttribute("id")] = result;
                }
                if(type.IsArray)
                {
                    for(int i = 0; i < children.Count; i++)
                    {
                        ((Array)result).SetValue(Read(children[i], type.GetElementType()), i);
                    }
                }
                else if(result is IDictionary)
                {
                    Type[] types = ItemTypes(type, typeof(IDictionary<,>));
                    foreach(XmlElement entry in children)
                    {
                        List<XmlElement> pair = entry.ChildNodes.OfType<XmlElement>().ToList();
                        ((IDictionary)result).Add(Read(pair[0], types[0]), Read(pair[1], types[1]));
                    }
                }
                else if(result is IList)
                {
                    foreach(XmlElement child in children)
                    {
                        ((IList)result).Add(Read(child, ItemTypes(type, typeof(IList<>))[0]));
                    }
                }
                else
                {
                    Dictionary<string, FieldInfo> fields = Fields(type).ToDictionary(pair => pair.Key, pair => pair.Value);
                    foreach(XmlElement child in children)
                    {
                        FieldInfo field;
                        if(fields.TryGetValue(child.LocalName, out field))
                        {
                            field.SetValue(result, Read(child, field.FieldType));
                        }
                    }
                }
                return result;
            }

            // A parameterless constructor (public or not) gives defaults to fields the XML lacks;
            // without one the object is made without running any constructor.
            private static object Create(Type type)
            {
                if(type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    return Activator.CreateInstance(type, true);
                }
                return FormatterServices.GetUninitializedObject(type);
            }
        }

        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        ///     Serialized fields of the type and its bases, most derived first, keyed by element name;
        ///     a base field hidden by a field of the same name is keyed "DeclaringType.name".
        /// </summary>
        private static List<KeyValuePair<string, FieldInfo>> Fields(Type type)
        {
            var fields = new List<KeyValuePair<string, FieldInfo>>();
            for(Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach(FieldInfo field in current.GetFields(FieldFlags))
                {
                    if(field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType) || field.FieldType.IsPointer)
                    {
                        continue;
                    }
                    string name = field.Name;
                    int end = name.IndexOf(">k__BackingField", StringComparison.Ordinal);
                    name = XmlConvert.EncodeLocalName(end > 0 ? name.Substring(1, end - 1) : name);
                    if(fields.Any(pair => pair.Key == name))
                    {
                        name = XmlConvert.EncodeLocalName(current.Name) + "." + name;
                    }
                    fields.Add(new KeyValuePair<string, FieldInfo>(name, field));
                }
            }
            return fields;
        }

        private static Type[] ItemTypes(Type type, Type generic)
        {
            Type found = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == generic);
            return found != null ? found.GetGenericArguments() : new[] { typeof(object), typeof(object) };
        }

        private static string ElementName(Type type)
        {
            return XmlConvert.EncodeLocalName(type.Name.Split('`')[0]);
        }

        private static string TypeName(Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        // Assemblies already loaded (plug-ins loaded from a path included) are matched by simple
        // name, so a different version on the other side still resolves.
        private static Type ResolveType(string name)
        {
            return Type.GetType(name, assemblyName => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName.Name) ?? Assembly.Load(assemblyName), null, true);
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
                   || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]) || typeof(Type).IsAssignableFrom(type);
        }

        private static string ToText(object value)
        {
            if(value is byte[]) return Convert.ToBase64String((byte[])value);
            if(value is Type) return TypeName((Type)value);
            if(value is DateTime) return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            if(value is DateTimeOffset) return XmlConvert.ToString((DateTimeOffset)value);
            if(value is TimeSpan) return XmlConvert.ToString((TimeSpan)value);
            if(value is double) return XmlConvert.ToString((double)value);
            if(value is float) return XmlConvert.ToString((float)value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(Type type, string text)
        {
            if(type == typeof(string)) return text;
            if(type == typeof(byte[])) return Convert.FromBase64String(text);
            if(typeof(Type).IsAssignableFrom(type)) return ResolveType(text);
            if(type == typeof(DateTime)) return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            if(type == typeof(DateTimeOffset)) return XmlConvert.ToDateTimeOffset(text);
            if(type == typeof(TimeSpan)) return XmlConvert.ToTimeSpan(text);
            if(type == typeof(double)) return XmlConvert.ToDouble(text);
            if(type == typeof(float)) return XmlConvert.ToSingle(text);
            if(type == typeof(Guid)) return new Guid(text);
            if(type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
