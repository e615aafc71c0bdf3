/*
 * Exports a result object as CSV text, JSON text or XML bytes. For CSV, CSVExportEngine walks
 * lists, dictionaries and objects recursively. It flattens each object's public properties into
 * columns named "Type.Property" and appends one cell per value to a shared column table, which
 * CSVExport then writes out row by row. JSON goes through JavaScriptSerializer, and XML through
 * Serializer.XmlSerialize with a "Results" root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Domain.Tasks;
using System.Collections;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Linq;
using Miletia.Common.Utils;
using System.Web.Script.Serialization;
using System.Security.Principal;

namespace Miletia.Manager.Common.Utils
{
    public class ExportUtils
    {
        /// <summary>
        /// Also the separator announced in the "sep=" line. EscapeCsvValue tests for a literal ';'
        /// of its own, so the two must change together.
        /// </summary>
        private readonly char SEPARATOR = ';';
        /// <summary>
        /// Maps each column name to its cells, one per exported row. The header follows the key
        /// order, and row i is the i-th cell of each column. CSVExport resets it on each call.
        /// </summary>
        private Dictionary<string, List<string>> csvData;
        // The column each list key writes to, so a list keeps one column over all rows.
        private Dictionary<string, string> listColumns;

        /// <summary>
        /// Private, so instances only come from Export, which gives each export its own column
        /// state.
        /// </summary>
        private ExportUtils() { }

        /// <summary>
        /// Returns a string for CSV and JSON and a byte array for XML. An ExportType outside the
        /// three cases returns null.
        /// </summary>
        public static object Export(object exportedObject, ExportType exportType)
        {
            object retVal = null;

            ExportUtils exportUtils = new ExportUtils();
            switch (exportType)
            {
                case ExportType.CSV:
                    {
                        retVal = exportUtils.CSVExport(exportedObject);
                        break;
                    }
                case ExportType.JSON:
                    {
                        retVal = exportUtils.JSONExport(exportedObject);
                        break;
                    }
                case ExportType.XML:
                    {
                        retVal = exportUtils.XMLExport(exportedObject);
                        break;
                    }
            }

            return retVal;
        }

        /// <summary>
        /// Matches without regard to case, so "csv" gives CSV. Any other text falls back to XML,
        /// and a null format throws a NullReferenceException at ToUpper.
        /// </summary>
        public static ExportType GetExportType(string format)
        {
            ExportType exportType = ExportType.XML;
            switch (format.ToUpper())
            {
                case "CSV":
                    {
                        exportType = ExportType.CSV;
                        break;
                    }

                case "JSON":
                    {
                        exportType = ExportType.JSON;
                        break;
                    }

                case "XML":
                    {
                        exportType = ExportType.XML;
                        break;
                    }
            }

            return exportType;
        }

        /// <summary>
        /// An ExportType outside the three cases gives an empty string.
        /// </summary>
        public static string GetContentType(ExportType exportType)
        {
            string contentType = string.Empty;

            switch (exportType)
            {
                case ExportType.CSV:
                    {
                        contentType = "plain/text";
                        break;
                    }
                case ExportType.JSON:
                    {
                        contentType = "application/json";
                        break;
                    }
                case ExportType.XML:
                    {
                        contentType = "application/xml";
                        break;
                    }
            }

            return contentType;
        }

        /// <summary>
        /// Handles three shapes. A list recurses once per element. A Dictionary&lt;string,
        /// object&gt; adds cells entry by entry. Any other object is first turned into such a
        /// dictionary of its public properties. In the default, non-inline walk, each object of a
        /// top-level list therefore passes through one dictionary and adds its cells as one row.
        /// </summary>
        public void CSVExportEngine(object exportedObjects, bool inline = false)
        {
            if (exportedObjects is IList)
            {
                // In inline mode, a list opens one empty cell in the column named after its
                // generic element type. Each element is then written into that cell instead of
                // into columns of its own.
                if (inline)
                {
                    string list_type = exportedObjects.GetType().GetGenericArguments()[0].Name;
                    if (!csvData.ContainsKey(list_type))
                    {
                        csvData.Add(list_type, new List<string>());
                    }
                    
                    csvData[list_type].Add(string.Empty);
                }
                foreach (object exportedObject in exportedObjects as IList)
                {
                    CSVExportEngine(exportedObject, inline);
                }
            }
            else if (exportedObjects is Dictionary<string, object>)
            {
                foreach (var kvp in exportedObjects as Dictionary<string, object>)
                {
                    if (!csvData.ContainsKey(kvp.Key))
                    {
                        // Only scalar, null and enum values create their column here; lists create
                        // theirs below, and nested objects recurse.
                        if (kvp.Value is string || kvp.Value is Guid || IsNumber(kvp.Value) || kvp.Value == null || kvp.Value is bool || kvp.Value is DateTime || IsEnumMember(kvp.Value))
                        {
                            csvData.Add(kvp.Key, new List<string>());
                        }
                    }

                    // Null is handled first, here and in the column test above, because
                    // IsEnumMember, tested last, calls GetType on the value.
                    if (kvp.Value == null)
                    {
                        csvData[kvp.Key].Add(string.Empty);
                    }
                    else if (kvp.Value is string)
                    {
                        csvData[kvp.Key].Add(kvp.Value as string);
                    }
                    else if (kvp.Value is Guid || IsNumber(kvp.Value) || kvp.Value is bool || kvp.Value is DateTime)
                    {
                        // ToString uses the current culture, so 1.5 may come out as "1,5" where
                        // the comma is the decimal mark. DateTime values from reflected properties
                        // are already strings by this point.
                        csvData[kvp.Key].Add(kvp.Value.ToString());
                    }
                    else if (kvp.Value is IList)
                    {
                        // Drops the type prefix, e.g. "Agent.Disks" becomes column "Disks"; a list of
                        // another type whose short name is already a column keeps its full key.
                        if (!listColumns.ContainsKey(kvp.Key))
                        {
                            // When the key has no '.', IndexOf gives -1, so the whole key is kept.
                            string shortKey = kvp.Key.Substring(kvp.Key.IndexOf('.') + 1);
                            listColumns.Add(kvp.Key, csvData.ContainsKey(shortKey) ? kvp.Key : shortKey);
                        }

                        string key = listColumns[kvp.Key];
                        if (!csvData.ContainsKey(key))
                        {
                            csvData.Add(key, new List<string>());
                        }

                        int total = (kvp.Value as IList).Count;
                        // A list writes only its element count, so 3 items give "3". An empty list
                        // gives an empty cell rather than "0".
                        csvData[key].Add(total > 0 ? string.Format("{0}", total) : string.Empty);
                    }
                    else if (IsEnumMember(kvp.Value))
                    {
                        // Enum values are written through the StoredName extension, not through
                        // ToString.
                        string name = ((Enum)kvp.Value).StoredName();
                        csvData[kvp.Key].Add(name);
                    } 
                    else
                    {
                        // A nested object's properties go into columns named after its own type,
                        // such as "Disk.Size", not after the parent key.
                        CSVExportEngine(kvp.Value, false);
                    }
                }
            }
            else
            {
                if (inline)
                {
                    // Each element adds its "Property:value" pairs, joined by " - ", to the last
                    // cell of the column named after its type.
                    string name = exportedObjects.GetType().Name;
                    string data = string.Empty;

                    foreach (PropertyInfo propertyInfo in exportedObjects.GetType().GetProperties())
                    {
                        object value = propertyInfo.GetValue(exportedObjects, null);
                        if (value is DateTime)
                        {
                            value = value.ToString();
                        }
                        data += propertyInfo.Name + ":" + (value != null ? value.ToString() : null) + " - ";
                    }
                    // Cuts the last two characters of the trailing " - ", so "A:1 - B:2 - "
                    // becomes "A:1 - B:2 ".
                    data = data.Remove(data.Length - 2);

                    // The first element fills the empty cell the list branch opened. Each later
                    // element is appended after " | ".
                    if (csvData[name][csvData[name].Count-1] != string.Empty)
                    {
                        csvData[name][csvData[name].Count - 1] += " | ";
                    }
                    csvData[name][csvData[name].Count - 1] += data;
                }
                else
                {
                    Dictionary<string, object> inlineData = new Dictionary<string, object>();
                    foreach (PropertyInfo propertyInfo in exportedObjects.GetType().GetProperties())
                    {
                        object value = propertyInfo.GetValue(exportedObjects, null);
                        // DateTime is turned into text here, so the dictionary pass stores it
                        // through the string branch in the current culture's format.
                        if (value is DateTime)
                        {
                            value = value.ToString();
                        }

                        // The key is the runtime type's name plus the property name, such as
                        // "Agent.Name", so equal property names on different types get separate
                        // columns.
                        inlineData.Add(exportedObjects.GetType().Name + "." + propertyInfo.Name, value);
                    }

                    // An object with no public properties adds no cells.
                    if (inlineData.Count > 0)
                    {
                        CSVExportEngine(inlineData, false);
                    }
                }
            }
        }

        /// <summary>
        /// Example: take a list of two Agent objects whose only properties are Name and Disks,
        /// holding "a" with two disks and "b" with none. The output is "sep=;", a header such as
        /// "Agent.Name;Disks", then the rows "a;2;" and "b;;".
        /// </summary>
        public string CSVExport(object exportedObjects)
        {
            csvData = new Dictionary<string, List<string>>();
            listColumns = new Dictionary<string, string>();
            // A ValidResponse is unwrapped so only its Data is exported, as JSONExport does.
            CSVExportEngine(exportedObjects is ValidResponse ? (exportedObjects as ValidResponse).Data : exportedObjects);

            StringBuilder data = new StringBuilder();
            // The first line names the separator for spreadsheet programs that read a "sep=" line.
            data.Append(string.Format("sep={0}{1}", SEPARATOR, Environment.NewLine));
            // The header row has no trailing separator, while every data row below ends with one.
            data.Append(string.Join(SEPARATOR.ToString(), csvData.Keys));
            data.Append(Environment.NewLine);

            if (csvData.Count > 0)
            {
                // The row count comes from the first column. A shorter column yields null from
                // ElementAtOrDefault, which EscapeCsvValue writes as an empty cell.
                for (int index = 0, length = csvData.Values.First().Count; index < length; index++)
                {
                    foreach (string key in csvData.Keys)
                    {
                        data.Append(EscapeCsvValue(csvData[key].ElementAtOrDefault(index)));
                        data.Append(SEPARATOR);
                    }
                    data.Append(Environment.NewLine);
                }
            }

            return data.ToString();
        }

        /// <summary>
        /// Quotes a CSV cell that holds the separator, a quote or a line break, doubling the inner
        /// quotes.
        /// </summary>
        public static string EscapeCsvValue(object value)
        {
            string text = value == null ? string.Empty : value.ToString();
            // Example: a"b;c becomes "a""b;c", and null becomes an empty string.
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        public string JSONExport(object exportedObject)
        {
            // JavaScriptSerializer throws when the object graph holds a circular reference or the
            // text exceeds its MaxJsonLength.
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            object data = null;
            if (exportedObject is ValidResponse)
            {
                data = (exportedObject as ValidResponse).Data;
            }
            else
            {
                data = exportedObject;
            }
            return javaScriptSerializer.Serialize(data);
        }

        /// <summary>
        /// Writes indented UTF-8 XML into memory, with the tree built by Serializer.XmlSerialize
        /// under a "Results" element.
        /// </summary>
        public byte[] XMLExport(object exportedObjects)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;

            XmlDocument document = new XmlDocument();
            // XmlSerialize may Load serializer output into this document, so the content is
            // cleared before the declaration and result node are added. The returned node still
            // belongs to the document and can be appended.
            XmlNode node = Serializer.XmlSerialize(document, "Results", exportedObjects);

            document.RemoveAll();
            XmlDeclaration xmlDeclaration = document.CreateXmlDeclaration("1.0", "utf-8", null);
            // After RemoveAll the document has no element, so InsertBefore with a null reference
            // node appends the declaration as the first child.
            document.InsertBefore(xmlDeclaration, document.DocumentElement);

            document.AppendChild(node);
            document.WriteTo(writer);
            // Close flushes the writer into the stream, and MemoryStream.ToArray still works after
            // the stream is closed.
            writer.Close();
            return stream.ToArray();
        }

        /// <summary>
        /// Only the eleven built-in numeric types count. A char or a BigInteger does not.
        /// </summary>
        public static bool IsNumber(object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        /// <summary>
        /// Throws on null, since GetType is called on the value, so callers must test for null
        /// first.
        /// </summary>
        public static bool IsEnumMember(object value)
        {
            return value.GetType().IsEnum;
        }
    }
}
