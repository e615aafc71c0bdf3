/*
 * Base for lists of readable sentences describing conditions that reference an item; subclasses
 * give only the header Description. Details starts empty and has a private setter, so outside code
 * can add to it but not replace it. Each Add method appends exactly one sentence, built by joining
 * localized texts and caller values with single spaces.
 */
using System.Collections.Generic;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Conformity;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal
{
    public abstract class RemoveDependentItemsReferencesList
    {
        public abstract string Description { get; }

        public List<string> Details { get; private set; }

        public RemoveDependentItemsReferencesList()
        {
            Details = new List<string>();
        }

        /// <summary>
        /// Builds "&lt;conformity description&gt; &lt;template name&gt; &lt;is&gt; &lt;compliant
        /// text&gt;"; ConditionValue.Compliant selects the compliant key and every other value,
        /// whatever it is, selects the not-compliant key.
        /// </summary>
        public void AddConformityDetails(string templateName, ConditionValue value)
        {
            string compliant = value == ConditionValue.Compliant ? "Automatic_Policy_Condition_Type_conformity_compliant" : "Automatic_Policy_Condition_Type_conformity_notcompliant";
            string description = Localization.Instance["Automatic_Policy_Condition_Type_conformity_Description"] + " " + templateName + " " + Localization.Instance["Common_Is"] + " " + Localization.Instance[compliant];

            Details.Add(description);
        }

        /// <summary>
        /// Builds "&lt;custom field description&gt; &lt;name&gt; &lt;is&gt; &lt;action&gt;
        /// &lt;value&gt;", where action is empty except for the Notequal, Notinlist and UnSelected
        /// operators.
        /// </summary>
        public void AddCustomFieldDetails(string name, ConformityOperatorType type, string value)
        {
            string action = string.Empty;

            // These three operators read as negations, so action becomes "<different> <from>"; for
            // example Notequal with value "X" yields "... name <is> <different> <from> X".
            if (type == ConformityOperatorType.Notequal
                || type == ConformityOperatorType.Notinlist
                || type == ConformityOperatorType.UnSelected)
            {
                const string differentLocale = "Common_Different";
                const string fromLocale = "Common_From";

                action = Localization.Instance[differentLocale];
                action += " " + Localization.Instance[fromLocale];
            }

            // With an empty action the sentence keeps both surrounding spaces, so two spaces
            // appear between the "is" text and the value.
            string customFieldAction = Localization.Instance["Custom_Field_Description"] + " " + name + " " + Localization.Instance["Common_Is"] + " " + action + " " + value;

            Details.Add(customFieldAction);
        }

        /// <summary>
        /// Overload for a custom-field reference with no operator or value: the sentence is just
        /// the localized description followed by the name.
        /// </summary>
        public void AddCustomFieldDetails(string name)
        {
            string customFieldEmpty = Localization.Instance["Custom_Field_Description"] + " " + name;

            Details.Add(customFieldEmpty);
        }
    }
}
