/*
 * Turns report query results into CSV, JSON or XML bytes, and formats single cell values for
 * export. The constructor picks the export type from a format name, and callers may register
 * formatters per property name or per exact runtime type. The value-level Format applies those
 * formatters ahead of its built-in handling of enums, booleans, dates and exportable objects. The
 * byte-level Format dispatches on ExportType. Each export routine first swaps in a null formatter
 * that maps certain device security and health columns to a "not monitored" text, then formats
 * rows itself (CSV) or through a GridAdapter given this formatter (JSON, XML).
 */
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using Miletia.Common.Manager.Conformity;
using Miletia.Common.Manager.CustomField;
using Miletia.Common.Manager.MonitoringRule;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Utils;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Grid;
using Miletia.ReportingEngine.Query;

#endregion

namespace Miletia.ReportingEngine
{
	public class ReportingExportFormatter
	{
		#region Member variables

		private IDictionary<Type, TypeFormatter> typeFormatters;
		private IDictionary<string, TypeFormatter> propertyFormatters;

		/// <summary>
		/// Called with the property name, not the value, whenever a value is null. It starts as a
		/// pass-through, and each export routine replaces it; the replacement stays in place for
		/// later calls.
		/// </summary>
		private TypeFormatter nullFormatter;

		#endregion

		#region Properties

		public ExportType ExportType { get; set; }

		#endregion

		#region Constructor

		public ReportingExportFormatter(string format)
		{
			typeFormatters = new Dictionary<Type, TypeFormatter>();
			propertyFormatters = new Dictionary<string, TypeFormatter>();
			nullFormatter = delegate (object data, CultureInfo info) { return data; };

			// Matching ignores case. Any other name leaves ExportType unchanged, and the
			// byte-level Format then throws a ReportingException unless that value is one of the
			// three handled types.
			switch (format.ToUpper())
			{
				case "CSV": ExportType = ExportType.CSV; break;
				case "JSON": ExportType = ExportType.JSON; break;
				case "XML": ExportType = ExportType.XML; break;
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The first formatter registered for a type wins, and later ones for that type are
		/// ignored. Lookup uses the exact runtime type, so a formatter for a base type does not
		/// apply to derived values.
		/// </summary>
		public void AddFormatter(Type type, TypeFormatter typeFormatter)
		{
			if (!typeFormatters.ContainsKey(type))
			{
				typeFormatters.Add(type, typeFormatter);
			}
		}

		/// <summary>
		/// As with types, only the first formatter added for a property name is kept.
		/// </summary>
		public void AddFormatter(string property, TypeFormatter typeFormatter)
		{
			if (!propertyFormatters.ContainsKey(property))
			{
				propertyFormatters.Add(property, typeFormatter);
			}
		}

		/// <summary>
		/// A property formatter takes precedence over every type-based rule. Values that match no
		/// rule are returned unchanged.
		/// </summary>
		public object Format(object data, CultureInfo cultureInfo, string property = null)
		{
			object tempData = data;

			if (data != null)
			{
				if (property != null && propertyFormatters.ContainsKey(property))
				{
					tempData = propertyFormatters[property].Invoke(data, cultureInfo);
				}
				else
				{
					Type dataType = data.GetType();

					if (typeFormatters.ContainsKey(dataType))
					{
						tempData = typeFormatters[dataType].Invoke(data, cultureInfo);
					}
					else if (dataType.IsEnum)
					{
						// Enum values look up "TypeName_ValueName", for example "ExportType_CSV",
						// and fall back to the bare value name when no translation exists.
						// The stored member's name, not that of a later alias of the same value.
						string enumName = ((Enum)data).StoredName();
						string key = dataType.Name + "_" + enumName;

						tempData = Localization.Instance.Contains(key) ? Localization.Instance[key] : enumName;
					}
					else if (data is bool)
					{
						bool boolData = (bool)data;

						tempData = Localization.Instance[boolData ? "Common_Yes" : "Common_No"];
					}
					else if (data is DateTime)
					{
						tempData = ((DateTime)data).ToString(cultureInfo.DateTimeFormat);
					}
					else if (data is IReportingExportable)
					{
						tempData = (data as IReportingExportable).GetExportableValue();
					}
				}
			}
			else
			{
				// The null formatter receives the property name so it can choose a placeholder per
				// column.
				tempData = nullFormatter.Invoke(property, cultureInfo);
			}

			// Non-string results pass through untouched. Strings lose leading and trailing CR/LF,
			// inner CR/LF become spaces, and each pair of spaces becomes one in a single pass, so
			// "a\r\nb" becomes "a  b" and then "a b".
			string ret = tempData as string;

			if (ret == null)
			{
				return tempData;
			}
			else
			{
				return ret.Trim(new[] { '\r', '\n' }).Replace('\r', ' ').Replace('\n', ' ').Replace("  ", " ");
			}
		}

		public byte[] Format(IList<QueryProperty> properties, IList<object> data, CultureInfo cultureInfo)
		{
			byte[] ret = null;

			switch (ExportType)
			{
				case ExportType.CSV: ret = FormatToCsv(properties, data, cultureInfo); break;
				case ExportType.JSON: ret = FormatToJson(properties, data, cultureInfo); break;
				case ExportType.XML: ret = FormatToXml(properties, data, cultureInfo);break;
				default:
					throw new ReportingException("Unknown formatter type for export.");
			}

			return ret;
		}

		#endregion

		#region Functions

		private byte[] FormatToXml(IList<QueryProperty> properties, IList<object> data, CultureInfo cultureInfo)
		{
			byte[] ret = null;

			try
			{
				nullFormatter = (o, info) => FormatNullValue(o);

				// Reformat result into grid adapter
				GridAdapter gridAdapter = new GridAdapter();
				IList<object> gridData = gridAdapter.Format(this, properties, data, cultureInfo, true);
				
				MemoryStream ms = new MemoryStream();
				XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);
				writer.Formatting = Formatting.Indented;

				// Serialize and parse XML
				XmlDocument xmlDocument = new XmlDocument();
				XmlNode xmlNode = Serializer.XmlSerialize(xmlDocument, "Results", gridData);
				// Clears whatever the serializer added to the document, so the declaration is
				// inserted first and the returned node is appended as the sole root element.
				xmlDocument.RemoveAll();
				
				XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
				xmlDocument.InsertBefore(xmldecl, xmlDocument.DocumentElement);
				xmlDocument.AppendChild(xmlNode);
				xmlDocument.WriteTo(writer);
				// Closing flushes the writer into the stream before its bytes are copied out.
				writer.Close();

				ret = ms.ToArray();
			}
			catch (Exception ex)
			{
				throw new ReportingException("Can't export data to XML.", ex);
			}

			return ret;
		}

		private string FormatNullValue(object o)
		{
		    string retVal = string.Empty;

            // Null or non-string input yields an empty string, as does any property not listed
            // below.
            if (o != null && o is String)
			{
				switch (o as String)
				{
                    case "DeviceSecurity.Firewall":
                    case "DeviceSecurity.Antispyware":
                    case "DeviceSecurity.Antivirus":
                    case "DeviceHealth.SmartStatus":
                    case "DeviceSecurity.AutoUpdate":
                    case "DeviceSecurity.UACControl":
                    case "DeviceSecurity.InternetSettings":
                    case "DeviceHealth.AvailableFreeSpace":
                    case "DeviceHealth.AverageCpuConsumption":
                    case "DeviceHealth.AverageRamConsumption":
                        retVal = Localization.Instance["Monitoring_trigger_sys.dev.security_NotMonitored"];
                        break;
				}
			}

            return retVal;
		}

		private byte[] FormatToJson(IList<QueryProperty> properties, IList<object> data, CultureInfo cultureInfo)
		{
			byte[] ret = null;

			nullFormatter = (o, info) => FormatNullValue(o);

			try
			{
				// Reformat result into grid adapter
				GridAdapter gridAdapter = new GridAdapter();
				IList<object> gridData = gridAdapter.Format(this, properties, data, cultureInfo, true);

				//Serialize to JSON
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				// Raises the serializer's length limit to its maximum so that large exports are
				// not rejected for size.
				serializer.MaxJsonLength = System.Int32.MaxValue;
				string value = serializer.Serialize(gridData);

				ret = Encoding.UTF8.GetBytes(value);
			}
			catch (Exception ex)
			{
				throw new ReportingException("Can't export data to JSON.", ex);
			}

			return ret;
		}

		private byte[] FormatToCsv(IList<QueryProperty> properties, IList<object> data, CultureInfo cultureInfo)
		{
			byte[] ret = null;

			try
			{
				nullFormatter = (o, info) => FormatNullValue(o);

				StringBuilder stringBuilder = new StringBuilder();
				
				// Without this line Ms Excel automatically opens sheet with invalid delimiter
				stringBuilder.AppendLine("sep=;");

				// A column is exported when it is neither Hidden nor ExportHidden, or when
				// ExportShow is set, which overrides both flags. Rows apply the same test, so
				// their cells line up with this header.
				stringBuilder.AppendLine(string.Join(";", properties.Where(x => !x.Hidden && !x.ExportHidden || x.ExportShow).Select(UserFriendlifyProperty)));

				foreach (object[] obj in data)
				{
					object[] resultLine = new object[properties.Count(x => !x.Hidden && !x.ExportHidden || x.ExportShow)];

					int cnt = 0;

					// Cells are matched to properties by position, so each row array must follow
					// the order of properties.
					for (int i = 0; i < obj.Length; i++)
					{
						if (properties[i].Hidden == false && properties[i].ExportHidden == false || properties[i].ExportShow)
						{
							// For computed columns, whose Property contains parentheses, the alias
							// is used to look up a property formatter and is passed to the null
							// formatter.
							var propertyName = !string.IsNullOrWhiteSpace(properties[i].Alias)
							                   && (properties[i].Property.Contains("(") || properties[i].Property.Contains(")"))
								? properties[i].Alias
								: properties[i].Property;

							resultLine[cnt++] = Format(obj[i], cultureInfo, property: propertyName);
						}
					}

					// Values containing ';', '"' or a line break are quoted, with inner quotes doubled, so each row
					// keeps one cell per header.
					stringBuilder.AppendLine(string.Join(";", resultLine.Select(ExportUtils.EscapeCsvValue)));
				}

				string resultString = stringBuilder.ToString();
				Encoding encoding = Encoding.GetEncoding(1252);
				byte[] resultArray = new byte[0];

				// Code page 1252 defines no preamble, so bom is empty and the output is just the
				// encoded text.
				byte[] bom = encoding.GetPreamble();
				byte[] retData = encoding.GetBytes(resultString);

				ret = resultArray.Concat(bom).Concat(retData).ToArray();
			}
			catch (Exception ex)
			{
				throw new ReportingException("Can't export data to CSV.", ex);
			}

			return ret;
		}

		private string UserFriendlifyProperty(QueryProperty property)
		{
			// Without an alias, dots are removed, so "DeviceHealth.SmartStatus" becomes
			// "DeviceHealthSmartStatus". A groupby(...) name is reduced to its inner text, so
			// "groupby(DeviceName)" gives "DeviceName"; the greedy pattern runs to the last ')'.
			string outputName = !string.IsNullOrWhiteSpace(property.Alias) ? property.Alias : property.Property.Replace(".", "");
			Match m = Regex.Match(outputName, @"groupby\(([a-zA-Z].*)\)");

			if (m.Success)
			{
				return m.Groups[1].Value;
			}

			return outputName;
		}

		#endregion
	}
}
