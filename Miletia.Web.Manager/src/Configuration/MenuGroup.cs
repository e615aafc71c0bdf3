/*
 * Builds a tree of menu groups from XML `group` elements. ParseGroup reads a group's attributes,
 * then walks its child nodes, turning `module` children into items through MenuModule and
 * recursing into nested `group` children. Each nested group is also handed to MenuHelper.AddGroup
 * with the same container. Names become slash-separated paths built from the parent's name, and
 * MergeGroup appends one group's items onto another.
 */
namespace Miletia.Web.Manager.Configuration
{
    using Miletia;
    using Miletia.Common.Utils;

    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class MenuGroup : MenuItem
    {
        public MenuGroup Parent { get; private set; }

        public string Label { get; private set; }

        public List<MenuItem> Items { get; private set; }

        public string Icon { get; private set; }

        private MenuGroup(string name, string view, string label, string icon = null, MenuGroup parent = null)
        {
            this.Name = name;
            this.View = view;
            this.Label = label;
            this.Icon = icon;
            this.Parent = parent;
            this.Items = new List<MenuItem>();
        }

        internal static MenuGroup ParseGroup(MenuHelper.MenusContainer container, XmlNode group, MenuGroup parent = null)
        {
            MenuGroup menuGroup = null;
            // Element and attribute names are matched case-insensitively through ToLower; any
            // other node, or a null one, yields null.
            if (group != null && @group.Name.ToLower() == "group" && group.Attributes != null)
            {
                // The prefix is fixed before the attributes are read, so attribute order does not
                // matter. Parent "admin" with name "users" gives "admin/users"; a parent with an
                // empty name adds no prefix.
                string name = parent != null && !string.IsNullOrEmpty(parent.Name) ? parent.Name + "/" : string.Empty;
                string view = null;
                string label = null;
                string icon = null;
                foreach (XmlAttribute groupAttribute in @group.Attributes)
                {
                    switch (groupAttribute.Name.ToLower())
                    {
                        case "name":
                            // Without a name attribute the name stays as the bare prefix, such as
                            // "admin/".
                            name = string.Format("{0}{1}", name, groupAttribute.Value);
                            break;
                        case "view":
                            view = groupAttribute.Value;
                            break;
                        case "label":
                            label = GetLabel(groupAttribute.Value);
                            break;
                        case "icon":
                            icon = groupAttribute.Value;
                            break;
                    }
                }
                menuGroup = new MenuGroup(name, view, label, icon, parent);

                // Children are taken in document order; nodes named anything else, such as text or
                // comments, are skipped.
                foreach (XmlNode node in @group.ChildNodes)
                {
                    switch (node.Name.ToLower())
                    {
                        case "module":
                            menuGroup.Items.Add(MenuModule.ParseModule(node));
                            break;
                        case "group":
                            // Passing menuGroup as parent is what prefixes the child's name. Only
                            // nested groups are registered here, not the group this call returns.
                            MenuGroup child = ParseGroup(container, node, menuGroup);
                            menuGroup.Items.Add(child);
                            MenuHelper.AddGroup(container, child);
                            break;
                    }
                }
            }

            return menuGroup;
        }

        /// <summary>
        /// groupOne is changed in place and returned; groupTwo's items are appended by reference
        /// and its label and icon are dropped.
        /// </summary>
        public static MenuGroup MergeGroup(MenuGroup groupOne, MenuGroup groupTwo)
        {
            foreach (MenuItem item in groupTwo.Items)
            {
                groupOne.Items.Add(item);
            }
            return groupOne;
        }

        /// <summary>
        /// Falls back to the raw attribute value when the localization lookup gives null or empty.
        /// </summary>
        private static string GetLabel(string label)
        {
            string result = label;

            string localized = Localization.Instance[label];
            if (!string.IsNullOrEmpty(localized))
            {
                result = localized;
            }

            return result;
        }
    }
}
