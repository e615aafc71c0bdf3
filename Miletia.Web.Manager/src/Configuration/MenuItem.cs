/*
 * Defines a menu entry with a name and a view path, and a module leaf that can only be built by
 * parsing a module XML element, since its constructor is private.
 */
using System;
using System.Xml;

namespace Miletia.Web.Manager.Configuration {
	public abstract class MenuItem {
		#region Properties

		public String Name { get; protected set; }

		public String View { get; protected set; }

		#endregion Properties
	}

	public class MenuModule : MenuItem {
		#region Initialisation methods

		private MenuModule(String name, String view) {
			Name = name;
			View = view;
		}

		/// <summary>
		/// Returns null for a null node, for a non-module element or for one without attributes.
		/// Attribute names are case-insensitive, missing ones stay empty, and a repeated attribute
		/// keeps its last value.
		/// </summary>
		public static MenuItem ParseModule(XmlNode item) {
			MenuItem retour = null;
			if (item != null && item.Name.ToLower() == "module") {
				if (item.Attributes != null) {
					String name = String.Empty, view = String.Empty;
					foreach (XmlAttribute attribute in item.Attributes) {
						switch (attribute.Name.ToLower()) {
							case "name":
								name = attribute.Value;
								break;
							case "view":
								view = attribute.Value;
								break;
						}
					}
					retour = new MenuModule(name, view);
				}
			}
			return retour;
		}

		#endregion Initialisation methods
	
	}
}
