/*
 * Holds one inventory property as seven string properties and serializes it by hand through
 * ISerializable. GetObjectData writes every non-public instance field of the runtime type under
 * its own name; for these auto-properties those are their backing fields. The private constructor
 * reads the entries back. When the field names match the entry names in the same order, it
 * restores the fields directly. Otherwise it maps single-letter entry names onto properties by
 * their position in the reflected property list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Miletia.Common.Logging;

// ReSharper disable once CheckNamespace
namespace Miletia.Manager.Conformity
{
	[Serializable]
	public class InventoryProperty : ISerializable
	{
		public virtual string Type { get; set; }

		public virtual string ValueType { get; set; }

		public virtual string Property { get; set; }

		public virtual string PropertyType { get; set; }

		public virtual string Value { get; set; }

		public virtual string Comparator { get; set; }

		public virtual string UnitType { get; set; }

		public InventoryProperty() { }

		private InventoryProperty(SerializationInfo info, StreamingContext context)
		{
			try
			{
				// Copying the entries into a dictionary lets both restore paths look values up by
				// name.
				IDictionary<String, object> serializedPropertyValuePairs = new Dictionary<String, object>();
				var infoEnumerator = info.GetEnumerator();
				while (infoEnumerator.MoveNext())
				{
					serializedPropertyValuePairs.Add(new KeyValuePair<string, object>(infoEnumerator.Name, infoEnumerator.Value));
				}

				var myFields = info.ObjectType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);

				// SequenceEqual compares order as well as names. Matching names in another order,
				// or an extra or missing entry, sends control to the positional path below.
				bool fieldNamesMatch = myFields.Select(x => x.Name).SequenceEqual(serializedPropertyValuePairs.Select(x => x.Key));

				if (fieldNamesMatch)
				{
					foreach (var field in myFields)
					{
						object serializedValue;
						if (serializedPropertyValuePairs.TryGetValue(field.Name, out serializedValue))
						{
							field.SetValue(this, serializedValue);
						}
					}
				}
				else
				{
					// Properties come from info.ObjectType, so a derived type's properties are
					// included in both the list and its count.
					var myPropertyInfos = info.ObjectType.GetProperties();
					// A count mismatch is only logged as a warning, and the mapping loop below
					// still runs.
					if (myPropertyInfos.Length != serializedPropertyValuePairs.Count)
					{
						StringBuilder msg = new StringBuilder();
						msg.AppendLine("Unable to deserialize InventoryProperty properties");
						foreach (var key in serializedPropertyValuePairs.Keys)
						{
							msg.AppendLine($"\t{key} = {serializedPropertyValuePairs[key]}");
						}

						Logger.GetLogger(this).Warn(msg.ToString());
					}

					// Each of the keys A, a, B, b, C, c and D picks the property at index 0
					// through 6. For example, an entry named "C" is assigned to
					// myPropertyInfos[4], the fifth property.
					foreach (var key in serializedPropertyValuePairs.Keys)
					{
						PropertyInfo property;
						switch (key)
						{
							case "A":
								property = myPropertyInfos[0];
								break;
							case "a":
								property = myPropertyInfos[1];
								break;
							case "B":
								property = myPropertyInfos[2];
								break;
							case "b":
								property = myPropertyInfos[3];
								break;
							case "C":
								property = myPropertyInfos[4];
								break;
							case "c":
								property = myPropertyInfos[5];
								break;
							case "D":
								property = myPropertyInfos[6];
								break;
							default:
								continue; //skip this value, unable to resolve property
						}
						Logger.GetLogger(this).Warn("Assume property '" + property.Name +"' has been obfuscated to '" + key);
						// The value goes through the property setter, so any override of these
						// virtual properties runs here.
						property.SetValue(this, serializedPropertyValuePairs[key]);
					}
				}
			}
			catch (SerializationException e)
			{
				// Only SerializationException is caught and logged, which leaves the object with
				// whatever was set before the failure. Other exceptions propagate to the caller.
				Logger.GetLogger(this).Error(e);
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			FieldInfo[] myFields = info.ObjectType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);

			foreach (FieldInfo field in myFields)
			{
				// Each value is stored with the field's declared type, under the field name that
				// the constructor's direct path compares against.
				info.AddValue(field.Name, field.GetValue(this), field.FieldType);
			}
		}
	}
}
