/*
 * Write-only Json.NET converter that writes generic lists with an explicit type tag. CanConvert
 * accepts a type only when its single generic argument has a standard name, taken from the
 * built-in table or from a StandardTypeAttribute. WriteJson then writes an object with "$type", a
 * List`1 name built around that standard name, and "$values", which holds each item serialized
 * through the same serializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.Toolkit.Logging;

namespace Miletia.Common.Serialization.JsonTypeConverters
{
    public class ListConverter : JsonConverter
    {
        /// <summary>
        /// Element types whose standard names are fixed here and need no attribute. Each name is
        /// copied verbatim into the "$type" tag.
        /// </summary>
        private readonly IDictionary<Type, string> _supportedTypes;

        public ListConverter()
        {
            _supportedTypes = new Dictionary<Type, string> {
                { typeof (Guid), "System.Guid, mscorlib" },
                { typeof (byte[]), "System.Byte[], mscorlib" },
                { typeof (string[]), "System.String[], mscorlib" }
            };
        }

        /// <summary>
        /// Checks the built-in table first and the type's StandardTypeAttribute second. A null
        /// type, or a type found in neither, gives null, which both CanConvert and WriteJson treat
        /// as unsupported.
        /// </summary>
        private string GetStandardTypeName(Type type)
        {
            string standardTypeName = null;
            if (type != null)
            {
                if(this._supportedTypes.ContainsKey(type))
                {
                    standardTypeName = this._supportedTypes[type];
                }
                else
                {
                    StandardTypeAttribute attribute = type.GetCustomAttribute<StandardTypeAttribute>();
                    if (attribute != null)
                    {
                        standardTypeName = attribute.Name;
                    }
                }     
            }

            return standardTypeName;
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // This uses the runtime type of value, which can differ from the declared type that
            // CanConvert was asked about.
            var listType = GetListTypeArgument(value.GetType());

            var standardTypeName = this.GetStandardTypeName(listType);
            if (!string.IsNullOrWhiteSpace(standardTypeName))
            {
                // For List<Guid> the tag becomes "System.Collections.Generic.List`1[[System.Guid,
                // mscorlib]], mscorlib".
                string standardTypeFullName = string.Format("System.Collections.Generic.List`1[[{0}]], mscorlib", standardTypeName);

                IList<JToken> values = new List<JToken>();
                foreach (var item in (IList)value)
                {
                    // Items go through the caller's serializer, so its settings and any converters
                    // registered on it also apply to each element.
                    values.Add(JToken.FromObject(item, serializer));
                }

                var jObject = new JObject();
                jObject.Add(new JProperty("$type", standardTypeFullName));
                jObject.Add(new JProperty("$values", values));

                jObject.WriteTo(writer);
            }
            else
            {
                // This is reached when the runtime list type has no element type with a standard
                // name.
                throw new NotSupportedException();
            }
        }

        private Type GetListTypeArgument(Type objectType)
        {
            Type listType = null;

            if (objectType.IsGenericType)
            {
                // For List<Guid> the definition List<> is assignable from List<>, so the check
                // passes. For Dictionary<Guid, string> it fails and no element type is returned.
                // Non-generic types and arrays skip this block and give null.
                bool isAssignableFromList = objectType.GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));
                Logger.GetLogger<ListConverter>("MiletiaLogger").Debug(string.Format("genericType.IsAssignableFrom(typeof(List<>) : {0}", isAssignableFromList), (Exception)null);

                if (isAssignableFromList)
                {
                    Type[] genericArguments = objectType.GetGenericArguments();
                    Logger.GetLogger<ListConverter>("MiletiaLogger").Debug(string.Format("genericArguments.Length == {0}", genericArguments.Length), (Exception)null);
                    if (genericArguments.Length == 1)
                    {
                        listType = genericArguments[0];
                    }
                }
            }

            if (listType != null)
            {
                Logger.GetLogger<ListConverter>("MiletiaLogger").Debug("GetListTypeArgument result : " + listType.Name + " | " + listType.FullName, (Exception)null);
            }
            
            return listType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        { 
            var listType = GetListTypeArgument(objectType);
            // A type is accepted only if both the list check and the name lookup succeed. For
            // example, List<int> is rejected unless int has a table entry or the attribute.
            return !string.IsNullOrWhiteSpace(GetStandardTypeName(listType));
        }
    }
}
