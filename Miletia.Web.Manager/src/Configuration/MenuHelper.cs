/*
 * Builds the manager's menus from XML module files under the site root's Configuration folder, or
 * under bin/Configuration when the first folder yields no match. CreateMenu and CreateDeviceMenu
 * run each file through an XSLT stylesheet that is located the same way. For lookups,
 * MenusContainer loads the *.menu.device.xml files, drops elements whose devicetype attribute does
 * not list the agent's device type, and indexes group elements by name and by view path.
 * Containers are cached per operating system behind a lock. GetViews, GetBreadCrumb and
 * GetBreadCrumbIcons only read those cached indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Web.Manager.Configuration {
	public class MenuHelper {
		#region Constants

		private const string XML_ROOT = @"menu_modules";

		private const string XML_DEVICE_TYPE = @"devicetype";

		#endregion Constants

		#region Initialisation methods

		/// <summary>
		/// xmlMenu is overwritten for each module file, so the result is the transform of the last
		/// file that succeeded; it stays empty when no stylesheet or no file is found.
		/// </summary>
		public static string CreateMenu() {
			var xmlMenu = string.Empty;
			var modulesFiles = GetXmlFiles();
			// Construct the xsl at the web root to let all module configs use it.
			var xslPath = string.Format("Views{0}Menu{0}MenuModules.xslt", Path.DirectorySeparatorChar);
			var xslFile = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), xslPath);
			if (!File.Exists(xslFile))
				xslFile = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), Path.Combine("bin", xslPath));
			if (File.Exists(xslFile))
			foreach (var moduleFile in modulesFiles) {
				try {					
					xmlMenu = XmlHelper.ApplyXSLTransformation(moduleFile, xslFile);
				} catch (Exception ex) {
					Logger.GetLogger(typeof(MenuHelper)).Warn("Error during transform xml modules menu.");
					Logger.GetLogger(typeof(MenuHelper)).Warn(ex.Message);
				}
			}
			return xmlMenu;
		}
		public static string CreateDeviceMenu(AgentPoco agent) {
			var xmlMenu = string.Empty;
			var modulesFiles = GetXmlDeviceFiles();
			// Construct the xsl at the web root to let all module configs use it.
			var xslPath = string.Format("Views{0}Menu{0}MenuDeviceModules.xslt", Path.DirectorySeparatorChar);
			var xslFile = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), xslPath);
			if (!File.Exists(xslFile))
				xslFile = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), Path.Combine("bin", xslPath));
			if (File.Exists(xslFile))
			foreach (var moduleFile in modulesFiles) {

				try {
					var document = new XmlDocument();
					document.Load(moduleFile);
					if (agent != null) {
						// Filtering is applied to the loaded document before the transform, so
						// elements for other device types never reach the stylesheet; a null agent
						// leaves the document unfiltered.
						UpdateXmlDocument(XML_DEVICE_TYPE, DeviceType.GetDescription(agent.OperatingSystemType), document);
					}
					xmlMenu = XmlHelper.ApplyXSLTransformation(document, xslFile);
				} catch (Exception ex) {
					Logger.GetLogger(typeof(MenuHelper)).Warn("Error during transform xml modules menu.");
					Logger.GetLogger(typeof(MenuHelper)).Warn(ex.Message);
				}
			}
			return xmlMenu;
		}
		
		/// <summary>
		/// The bin folder is searched only when the root folder gives zero matches; the two sets
		/// are never merged.
		/// </summary>
		private static IEnumerable<string> GetXmlFiles() {
			var modulesFiles = new string[] { };
			var configFolder = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), "Configuration");
			if (Directory.Exists(configFolder)) {
				modulesFiles = Directory.GetFiles(configFolder, "*.menu.xml");
			}
			if (modulesFiles.Length == 0) {
				configFolder = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), Path.Combine("bin", "Configuration"));
				if (Directory.Exists(configFolder))
					modulesFiles = Directory.GetFiles(configFolder, "*.menu.xml");
			}
			return modulesFiles;
		}
		private static IEnumerable<string> GetXmlDeviceFiles() {
			var modulesFiles = new string[] { };
			var configFolder = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), "Configuration");
			if (Directory.Exists(configFolder)) {
				modulesFiles = Directory.GetFiles(configFolder, "*.menu.device.xml");
			}
			if (modulesFiles.Length == 0) {
				configFolder = Path.Combine(HttpContext.Current.Server.MapPath(@"/"), Path.Combine("bin", "Configuration"));
				if (Directory.Exists(configFolder))
					modulesFiles = Directory.GetFiles(configFolder, "*.menu.device.xml");
			}
			return modulesFiles;
		}


		/// <summary>
		/// Containers are built from the *.menu.device.xml files only. Files that fail to load are
		/// logged and left out, so one bad file does not empty the menu.
		/// </summary>
		private static IEnumerable<XmlDocument> LoadAllXmlDocuments(AgentPoco agent) {
			var documents = new List<XmlDocument>();
			foreach (var modulesFile in GetXmlDeviceFiles()) {
				try {
					var document = XmlHelper.LoadXmlDocument(modulesFile);
					if (agent != null) {
						UpdateXmlDocument(XML_DEVICE_TYPE, DeviceType.GetDescription(agent.OperatingSystemType), document);
					}
					documents.Add(document);
				} catch (Exception ex) {
					Logger.GetLogger(typeof(MenuHelper)).Warn("Error during loadind xml document.");
					Logger.GetLogger(typeof(MenuHelper)).Warn(ex.Message);
				}
			}

			return documents;
		}

		/// <summary>
		/// Parse documents to fill dictionaries
		/// </summary>
		/// <param name="container">container holding the menu groups grouped by name and by view</param>
		/// <param name="documents">xml document contraining menu modules</param>
		private static void ParseDocuments(MenusContainer container, IEnumerable<XmlDocument> documents) {
			foreach (var document in documents)
				ParseDocument(container, document);
		}

		/// <summary>
		/// Only direct children of the root element named group, compared case-insensitively, are
		/// parsed; any other top-level element is ignored.
		/// </summary>
		private static void ParseDocument(MenusContainer container, XmlDocument document) {
			if (document != null && document.DocumentElement != null)
				foreach (XmlNode item in document.DocumentElement.ChildNodes) {
					if (item.Name.ToLower() == "group") {
						AddGroup(container, MenuGroup.ParseGroup(container, item, null));
					}
				}
		}

		#endregion Initialisation methods

		#region GetViews

		/// <summary>
		/// The name is looked up among group names first, then among view paths. The group found
		/// contributes its own view plus those of its MenuModule items, and nested groups are
		/// skipped. The group's view is added as split, while module views are added only when they
		/// split into both a controller and a view, e.g. "/Device/List" gives ("Device", "List").
		/// </summary>
		public static List<KeyValuePair<string, string>> GetViews(string menuGroupName, AgentPoco agent = null) {
			var retour = new List<KeyValuePair<string, string>>();
			var containers = MenusContainer.GetMenus(agent);
			if (containers.MenuGroups.ContainsKey(menuGroupName)) {
				var menuGroup = containers.MenuGroups[menuGroupName];
				if (!string.IsNullOrEmpty(menuGroup.View)) {
					var controllerView = GetControllerView(menuGroup.View);
					retour.Add(controllerView);
				}
				foreach (var menuItem in menuGroup.Items) {
					if (menuItem is MenuModule) {
						var controllerView = GetControllerView(menuItem.View);
						if (!string.IsNullOrEmpty(controllerView.Key) && !string.IsNullOrEmpty(controllerView.Value)) {
							retour.Add(controllerView);
						}
					}
				}
			} else if (containers.MenuGroupsByView.ContainsKey(menuGroupName)) {
				var menuGroup = containers.MenuGroupsByView[menuGroupName];
				if (!string.IsNullOrEmpty(menuGroup.View)) {
					var controllerView = GetControllerView(menuGroup.View);
					retour.Add(controllerView);
				}
				foreach (var menuItem in menuGroup.Items) {
					if (menuItem is MenuModule) {
						var controllerView = GetControllerView(menuItem.View);
						if (!string.IsNullOrEmpty(controllerView.Key) && !string.IsNullOrEmpty(controllerView.Value)) {
							retour.Add(controllerView);
						}
					}
				}
			}
			return retour;
		}

		#endregion GetViews

		#region GetViews

		/// <summary>
		/// Labels are concatenated from the group up through its parents with no separator: a group
		/// labelled "Rules" under one labelled "Monitoring" yields "RulesMonitoring". The climb
		/// stops at a group without a parent, or at one whose parent name is not a key of
		/// MenuGroups.
		/// </summary>
		public static string GetBreadCrumb(string menuGroupName, AgentPoco agent = null) {
			var retour = string.Empty;
			var containers = MenusContainer.GetMenus(agent);
			if (containers.MenuGroups.ContainsKey(menuGroupName)) {
				var menuGroup = containers.MenuGroups[menuGroupName];
				if (!string.IsNullOrEmpty(menuGroup.Label)) {
					retour = menuGroup.Label;
				}
				if (menuGroup.Parent != null) {
					retour += GetBreadCrumb(menuGroup.Parent.Name, agent);
				}
			}
			return retour;
		}

		/// <summary>
		/// Group names are entered first, then view paths, into one dictionary. Existing keys are
		/// never overwritten, so a view path equal to a group name keeps the group's icon.
		/// </summary>
		public static IDictionary<string, string> GetBreadCrumbIcons(AgentPoco agent = null) {
			IDictionary<string, string> retour = new Dictionary<string, string>();
			var containers = MenusContainer.GetMenus(agent);
			foreach (var menuGroup in containers.MenuGroups.Values) {
				if (!string.IsNullOrEmpty(menuGroup.Icon) && !retour.ContainsKey(menuGroup.Name)) {
					retour.Add(menuGroup.Name, menuGroup.Icon);
				}
			}
			foreach (var menuGroup in containers.MenuGroupsByView.Values) {
				if (!string.IsNullOrEmpty(menuGroup.Icon)) {
					AddBreadCrumbIcons(retour, menuGroup);
				}
			}
			return retour;
		}

		/// <summary>
		/// Each group passes its own icon down to its items and nested groups, or the inherited
		/// icon when it has none. Because existing keys are kept, the first group that reaches a
		/// view decides its icon.
		/// </summary>
		private static void AddBreadCrumbIcons(IDictionary<string, string> breadCrumb, MenuGroup menuGroup, string icon = null) {
			if (menuGroup != null) {
				var groupIcon = menuGroup.Icon ?? icon;
				if (menuGroup.View != null && !breadCrumb.ContainsKey(menuGroup.View)) {
					breadCrumb.Add(menuGroup.View, groupIcon);
				}
				foreach (var menuItem in menuGroup.Items) {
					if (menuItem.View != null && !breadCrumb.ContainsKey(menuItem.View)) {
						breadCrumb.Add(menuItem.View, groupIcon);
					}
					if (menuItem is MenuGroup) {
						AddBreadCrumbIcons(breadCrumb, menuItem as MenuGroup, groupIcon);
					}
				}
			}
		}

		#endregion GetViews

		#region Tools methods

		/// <summary>
		/// Strips a single leading slash and splits on '/'; only exactly two segments form a
		/// controller/view pair. "Home/Index/5" or "Home" returns default, whose key and value are
		/// null.
		/// </summary>
		private static KeyValuePair<string, string> GetControllerView(string path) {
			if (path.StartsWith("/")) {
				path = path.Remove(0, 1);
			}
			KeyValuePair<string, string> retour;
			var controllerView = path.Split('/');
			if (controllerView.Length == 2) {
				retour = new KeyValuePair<string, string>(controllerView[0], controllerView[1]);
			} else {
				retour = default(KeyValuePair<string, string>);
			}
			return retour;
		}

		#endregion Tools methods

		#region Other methods

		/// <summary>
		/// A repeated group name is merged into the stored group by MenuGroup.MergeGroup, while the
		/// view index keeps the first entry. Each item's view maps to the incoming group, not to
		/// the item, so GetViews given a module's view returns the whole containing group.
		/// </summary>
		internal static void AddGroup(MenusContainer container, MenuGroup group) {
			if (!container.MenuGroups.ContainsKey(group.Name)) {
				container.MenuGroups.Add(group.Name, group);
			} else {
				container.MenuGroups[group.Name] = MenuGroup.MergeGroup(container.MenuGroups[group.Name], group);
			}

			if (group.View != null && !container.MenuGroupsByView.ContainsKey(group.View)) {
				container.MenuGroupsByView.Add(group.View, group);
			}
			if (group.Items.Count > 0) {
				foreach (var menuItem in group.Items) {
					if (menuItem.View != null && !container.MenuGroupsByView.ContainsKey(menuItem.View)) {
						container.MenuGroupsByView.Add(menuItem.View, group);
					}
				}
			}
		}

		/// <summary>
		/// Removes elements whose param attribute does not list value, together with their whole
		/// subtrees. The first pass handles elements that also carry an icon. The second pass
		/// handles all remaining ones and copies the node list with ToList before removing. For
		/// example, with value "Desktop", devicetype="desktop laptop" is kept and
		/// devicetype="laptop" is removed. Errors are logged and can leave the document partly
		/// filtered.
		/// </summary>
		private static void UpdateXmlDocument(String param, String value, XmlDocument doc) {
			if (!String.IsNullOrWhiteSpace(param) && !String.IsNullOrWhiteSpace(value)) {
				XmlNodeList nodesToRemove = null;
				try {
					nodesToRemove = doc.DocumentElement.SelectNodes(string.Format(@"//*[@{0} and @icon]", param));
					if (nodesToRemove != null) {
						foreach (XmlNode nodeToRemove in nodesToRemove) {
							if (!HasXmlValue(nodeToRemove.Attributes[param], value) && nodeToRemove.ParentNode != null) {
								nodeToRemove.ParentNode.RemoveChild(nodeToRemove);
							}
						}
					}
					nodesToRemove = doc.DocumentElement.SelectNodes(string.Format(@"//*[@{0}]", param));
					if (nodesToRemove != null) {
						foreach (XmlNode nodeToRemove in nodesToRemove.Cast<XmlNode>().ToList()) {
							if (!HasXmlValue(nodeToRemove.Attributes[param], value) && nodeToRemove.ParentNode != null) {
								nodeToRemove.ParentNode.RemoveChild(nodeToRemove);
							}
						}
					}
				} catch (Exception ex) {
					Logger.GetLogger(typeof(MenuHelper)).Warn(ex.Message);
				}
			}
		}

		/// <summary>
		/// Splits the attribute on single spaces and compares each token case-insensitively; an
		/// empty or whitespace-only attribute matches nothing. The attribute is non-null here
		/// because callers select only elements that carry it.
		/// </summary>
		private static bool HasXmlValue(XmlAttribute attribut, String value) {
			var retour = false;
			var oldValue = attribut.Value;
			if (!String.IsNullOrWhiteSpace(oldValue)) {
				var oldValues = oldValue.Split(' ');
				foreach (var candidate in oldValues) {
					if (value.ToLower().Equals(candidate.ToLower())) {
						retour = true;
						break;
					}
				}
			}
			return retour;
		}

		#endregion Other methods

		#region Nested Types

		/// <summary>
		/// Builds both indexes once, at construction, from every loaded device menu document.
		/// </summary>
		internal class MenusContainer {

			#region Initialisation methods

			public MenusContainer(AgentPoco agent) {
				menuGroups = new Dictionary<string, MenuGroup>();
				menuGroupsByView = new Dictionary<string, MenuGroup>();
				ParseDocuments(this, LoadAllXmlDocuments(agent));
			}

			#region Public methods

			public Dictionary<string, MenuGroup> MenuGroups {
				get { return menuGroups; }
			}

			public Dictionary<string, MenuGroup> MenuGroupsByView {
				get { return menuGroupsByView; }
			}

			/// <summary>
			/// Containers are cached per operating system for the life of the process; a null agent
			/// uses its own unfiltered entry. Access to the cache is serialised by a lock.
			/// </summary>
			public static MenusContainer GetMenus(AgentPoco agent) {
				MenusContainer retour = null;

				// A null agent gets a separate entry built from unfiltered documents, so it never
				// shares the Windows entry.
				OperatingSystemType oType = OperatingSystemType.Windows;
				if (agent != null) {
					oType = agent.OperatingSystemType;
				}

				// The whole build runs inside the lock, so concurrent first requests for one
				// operating system parse the files only once, and callers for other systems wait
				// meanwhile.
				lock (menusLock) {
					if (agent == null) {
						if (unfilteredContainer == null)
							unfilteredContainer = new MenusContainer(agent);
						retour = unfilteredContainer;
					} else if (!menusContainer.ContainsKey(oType)) {
						retour = new MenusContainer(agent);
						menusContainer.Add(oType, retour);
					} else {
						retour = menusContainer[oType];
					}
				}
				return retour;
			}
			#endregion Public methods

			#endregion Initialisation methods

			#region Variables

			private Dictionary<string, MenuGroup> menuGroups;
			private Dictionary<string, MenuGroup> menuGroupsByView;

			/// <summary>
			/// Callers receive the shared cached instance, so any change to its dictionaries is
			/// seen by every later request for that operating system; agents with the same
			/// OperatingSystemType share one entry.
			/// </summary>
			private static Dictionary<OperatingSystemType, MenusContainer> menusContainer = new Dictionary<OperatingSystemType, MenusContainer>();
			private static MenusContainer unfilteredContainer;
			private static readonly object menusLock = new object();

			#endregion Variables
		}

		#endregion Nested Types
	}
}
