/*
 * Merges appSettings from a backed-up config file into a freshly installed one, and removes keys
 * from an installed file, logging each outcome to upgrade_config.log in the base directory.
 * ApplyBackupedConfiguration loads both files, and GetAppSettings turns the backup's add and
 * remove entries into AddSetting and RemoveSetting objects. SetAppSettings then walks the
 * installed entries against that list, consumes the matches and appends what is left. Every helper
 * acts only when the document has exactly one appSettings element. Errors inside the helpers go to
 * standard error, and the file is still saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Miletia.InstallationTools.Models;

namespace Miletia.InstallationTools
{
	/// <summary>
	/// Manipulate configurations files (EXE CONFIG and XML Configurations)
	/// </summary>
	public class ConfigurationUtils : InstallationToolBase
	{
		/// <summary>
		/// Handed to the base class so these operations log to their own file instead of the shared
		/// default.
		/// </summary>
		private const string LOGFILE_NAME = "upgrade_config.log";

		/// <param name="baseDirectory">Represents the AFI Install directory, where the log file will be put</param>
		public ConfigurationUtils(DirectoryInfo baseDirectory)
			: base(baseDirectory, LOGFILE_NAME)
		{
		}

		#region App Settings

		/// <summary>
		/// Apply backuped application configurations to newly installed application configuration
		/// </summary>
		/// <param name="backupedConfigurationPath">The backup configuration path.</param>
		/// <param name="installedConfigurationPath">The installed configuration path.</param>
		public string ApplyBackupedConfiguration(string backupedConfigurationPath, string installedConfigurationPath)
		{
			// Both files must exist; otherwise the installed file is left untouched.
			FileInfo fileInfo = new FileInfo(installedConfigurationPath);
			if (!File.Exists(backupedConfigurationPath) || !fileInfo.Exists)
			{
				//Keep installation default configuration file
				return null;
			}

			Log("================================================================================");
			XmlDocument xmlDocument = new XmlDocument();
			// Malformed XML in either file throws from Load, and unlike the helpers this is not
			// caught.
			xmlDocument.Load(installedConfigurationPath);

			XmlDocument backupedXmlDocument = new XmlDocument();
			backupedXmlDocument.Load(backupedConfigurationPath);

			IList<Setting> appSettings = GetAppSettings(backupedXmlDocument);
			// SetAppSettings takes matched entries out of this list, so the list is not reused
			// afterwards.
			SetAppSettings(xmlDocument, appSettings);

			xmlDocument.Save(installedConfigurationPath);
			Log("================================================================================");

			// Always returns null, whether or not anything changed.
			return null;
		}

		/// <summary>
		/// Deletes every element under appSettings whose key equals configurationKey, whatever the
		/// element's name, then saves. A missing file also returns null, with nothing changed.
		/// </summary>
		public string RemoveConfiguration(string installedConfigurationPath, string configurationKey)
		{
			FileInfo fileInfo = new FileInfo(installedConfigurationPath);
			if (!fileInfo.Exists)
			{
				return null;
			}

			Log("================================================================================");
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(installedConfigurationPath);

			RemoveAppSetting(xmlDocument, configurationKey);

			// The file is saved even when no element matched.
			xmlDocument.Save(installedConfigurationPath);
			Log("================================================================================");

			return null;
		}

		/// <summary>
		/// Reads the backup's appSettings entries in document order. With zero or several
		/// appSettings elements the list is empty, and after an exception it holds only what was
		/// read so far.
		/// </summary>
		private IList<Setting> GetAppSettings(XmlDocument xmlDocument)
		{
			IList<Setting> appSettings = new List<Setting>();

			try
			{
				XmlNodeList xmlNodeList = xmlDocument.GetElementsByTagName("appSettings");
				if (xmlNodeList.Count == 1)
				{
					foreach (XmlNode childNode in xmlNodeList[0].ChildNodes)
					{
						// Comments and text nodes have null Attributes and are skipped, as are
						// elements whose key is missing or blank.
						if (childNode is XmlNode xmlNode && xmlNode.Attributes != null)
						{
							string key = xmlNode.Attributes["key"]?.Value;

							if (key != null && !string.IsNullOrWhiteSpace(key))
							{
								switch (xmlNode.Name)
								{
									case "add":
										// Value stays null when the add element has no value
										// attribute.
										Setting setting = new AddSetting
										{
											Key = key,
											Value = xmlNode.Attributes["value"]?.Value
										};
										appSettings.Add(setting);
										break;
									case "remove":
										Setting removedSetting = new RemoveSetting
										{
											Key = key
										};
										appSettings.Add(removedSetting);
										break;
									// Other elements, such as clear, are ignored.
									default:
										//do not do any changes
										break;
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}

			return appSettings;
		}

		/// <summary>
		/// Sorts each installed key into one of four log groups and edits the document in place.
		/// After the walk, the list holds only the backup entries the installed file lacks.
		/// </summary>
		private void SetAppSettings(XmlDocument xmlDocument, IList<Setting> appSettings)
		{
			try
			{
				XmlNodeList xmlNodeList = xmlDocument.GetElementsByTagName("appSettings");
				if (xmlNodeList.Count == 1)
				{
					IList<string> customizedApplicationSettings = new List<string>();
					IList<string> standardApplicationSettings = new List<string>();
					IList<string> newApplicationSettingsForNewVersion = new List<string>();
					IList<string> newApplicationSettingsForBackupVersion = new List<string>();

					foreach (XmlNode childNode in xmlNodeList[0].ChildNodes)
					{
						if (childNode is XmlNode xmlNode && xmlNode.Attributes != null)
						{
							string key = xmlNode.Attributes["key"]?.Value;

							if (key != null && !string.IsNullOrWhiteSpace(key))
							{
								XmlAttribute xmlAttribute;
								switch (xmlNode.Name)
								{
									case "add":
										// A missing value attribute is created unattached and
										// appended only if the backup value is applied. The lookup
										// below uses SingleOrDefault, so two backup add entries
										// with the same key throw. The catch then ends the merge,
										// keeping the edits already made.
										xmlAttribute = xmlNode.Attributes["value"] ?? xmlDocument.CreateAttribute("value");

										//Retrieve configuration from backup

										if (!(appSettings.SingleOrDefault(x => x is AddSetting && x.Key == key) is AddSetting addSetting))
										{
											// Setting defined in default version configuration (new standard configuration)
											newApplicationSettingsForNewVersion.Add($"\tadd: {key} = {xmlAttribute.Value}");
										}
										else
										{
											// Setting defined in default and in previous version configuration

											// Test if configuration was changed before upgraded
											if (xmlAttribute.Value != addSetting.Value)
											{
												// Example: an installed value of 30 with a backup
												// value of 60 becomes 60 and is logged as
												// customized. Equal values are logged as not
												// updated.
												xmlAttribute.Value = addSetting.Value;
												if (xmlAttribute.OwnerElement == null)
												{
													xmlNode.Attributes.Append(xmlAttribute);
												}
												customizedApplicationSettings.Add($"\tadd: {key} = {addSetting.Value}");
											}
											else
											{
												standardApplicationSettings.Add($"\tadd: {key} = {addSetting.Value}");
											}

											// Remove treated configuration
											appSettings.Remove(addSetting);
										}

										break;
									case "remove":
										// A matched remove entry is taken out of the list as well.
										// An installed remove with no backup counterpart counts as
										// added by the update.
										Setting removedSetting = appSettings.FirstOrDefault(x => x is RemoveSetting && x.Key == key) as RemoveSetting;

										if (removedSetting != null)
										{
											standardApplicationSettings.Add($"\tremove: {key}");
											appSettings.Remove(removedSetting);
										}
										else
										{
											newApplicationSettingsForNewVersion.Add($"\tremove: {key}");
										}

										break;
									default:
										//do not do any changes
										break;
								}
							}
						}
					}

					// Add configurations that aren't contained in the default version configuration
					foreach (AddSetting addSetting in appSettings.Where(x => x is AddSetting).Cast<AddSetting>())
					{
						// For each leftover backup add, a leftover remove with the same key is
						// written first, so the remove element precedes its add. Leftover removes
						// with no leftover add are never written.
						RemoveSetting removeSetting = appSettings.FirstOrDefault(x => x is RemoveSetting && x.Key == addSetting.Key) as RemoveSetting;
						if (removeSetting != null)
						{
							// Remove parameter (because it canceled back by previous version configuration
							XmlElement xmlRemoveNode = xmlDocument.CreateElement("remove");
							XmlAttribute xmlRemoveKeyAttribute = xmlDocument.CreateAttribute("key");
							xmlRemoveKeyAttribute.Value = removeSetting.Key;
							xmlRemoveNode.Attributes.Append(xmlRemoveKeyAttribute);
							newApplicationSettingsForBackupVersion.Add($"\tremove: {removeSetting.Key}");
							// New elements go at the end of appSettings, after every existing
							// entry.
							xmlNodeList[0].AppendChild(xmlRemoveNode);
						}

						// Add setting found in previous version configuration
						XmlElement xmlAddNode = xmlDocument.CreateElement("add");
						XmlAttribute xmlAttributeAdd = xmlDocument.CreateAttribute("key");
						xmlAttributeAdd.Value = addSetting.Key;
						xmlAddNode.Attributes.Append(xmlAttributeAdd);
						XmlAttribute xmlAttributeAddValue = xmlDocument.CreateAttribute("value");
						xmlAttributeAddValue.Value = addSetting.Value;
						xmlAddNode.Attributes.Append(xmlAttributeAddValue);
						
						newApplicationSettingsForBackupVersion.Add($"\tadd: {addSetting.Key} = {addSetting.Value}");
						xmlNodeList[0].AppendChild(xmlAddNode);
					}

					// Groups are logged in a fixed order, each under its heading with one
					// tab-indented line per key. Empty groups are left out.
					StringBuilder message = new StringBuilder();
					if (standardApplicationSettings.Count > 0)
					{
						message.AppendLine("Configurations not updated:");
						message.AppendLine(string.Join(Environment.NewLine, standardApplicationSettings));
					}

					if (customizedApplicationSettings.Count > 0)
					{
						message.AppendLine("Customized configurations:");
						message.AppendLine(string.Join(Environment.NewLine, customizedApplicationSettings));
					}

					if (newApplicationSettingsForNewVersion.Count > 0)
					{
						message.AppendLine("Configurations added by update:");
						message.AppendLine(string.Join(Environment.NewLine, newApplicationSettingsForNewVersion));
					}

					if (newApplicationSettingsForBackupVersion.Count > 0)
					{
						message.AppendLine("Configurations reapplied found in previous version:");
						message.AppendLine(string.Join(Environment.NewLine, newApplicationSettingsForBackupVersion));
					}

					if (message.Length > 0)
					{
						string data = message.ToString();
						if (!string.IsNullOrWhiteSpace(data))
						{
							Log(data);
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
		}


		/// <summary>
		/// Same single-appSettings rule as the other helpers. Exceptions go to standard error, and
		/// the document keeps whatever state it had reached.
		/// </summary>
		private void RemoveAppSetting(XmlDocument xmlDocument, string configurationKey)
		{
			try
			{
				XmlNodeList xmlNodeList = xmlDocument.GetElementsByTagName("appSettings");
				if (xmlNodeList.Count == 1)
				{
					// Nodes are gathered first and removed after the walk, so the child list is
					// not changed while it is being enumerated.
					IList<XmlNode> toRemoveNodes = new List<XmlNode>();

					foreach (XmlNode childNode in xmlNodeList[0].ChildNodes)
					{
						if (childNode is XmlNode xmlNode && xmlNode.Attributes != null)
						{
							string key = xmlNode.Attributes["key"]?.Value;

							// The comparison is exact and case-sensitive. A key found on several
							// elements removes them all and logs one line per element.
							if (key != null && key == configurationKey)
							{
								toRemoveNodes.Add(xmlNode);
							}
						}
					}

					IList<string> changedConfigurationList = new List<string>();
					foreach (XmlNode xmlNode in toRemoveNodes)
					{
						xmlNodeList[0].RemoveChild(xmlNode);
						changedConfigurationList.Add($"\tremoved: {configurationKey}");
					}

					StringBuilder message = new StringBuilder();
					if (changedConfigurationList.Count > 0)
					{
						message.AppendLine("Configurations not updated:");
						message.AppendLine(string.Join(Environment.NewLine, changedConfigurationList));
					}

					if (message.Length > 0)
					{
						string data = message.ToString();
						if (!string.IsNullOrWhiteSpace(data))
						{
							Log(data);
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
		}
		#endregion
	}
}
