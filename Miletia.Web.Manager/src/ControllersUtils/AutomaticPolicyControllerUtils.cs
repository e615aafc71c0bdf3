/*
 * Builds the automatic-policy (scenario) editor for the web manager and converts between stored
 * recipes and wizard form data. Static methods produce WizardPage trees for triggers, conditions
 * and actions; the page's elements show or hide one another through value-keyed NextElements and
 * NextPages. Saved recipes are flattened into name/value JsonFormResult lists by the EditionGet*
 * methods, which the Save*InRecipe methods parse back, so both sides must use the same field
 * names. Description* methods turn a field list into styled DescriptionBuilder text, and
 * BuildDescriptionFromJsonRuleFormResultContent dispatches to them by section name and type. Role
 * and scope checks throw LocalizedException while saving and only flag "degraded" while loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Web;
using Miletia.AccountEngine;
using Miletia.Common;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Repository.Conformity;
using static Miletia.Dao.Utils.QueryUtils;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Conditions;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Wizard;
using Miletia.Manager.Conformity;
using Miletia.Web.Manager.Controllers;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Manager.ControllersUtils
{
    /// <summary>
    /// Stateless helper holding only static members and nested DTOs; every method takes its DAO
    /// context and user as arguments, so calls can happen in any order and nothing is cached
    /// between requests.
    /// </summary>
    public class AutomaticPolicyControllerUtils
    {
        #region Descriptions object members


        /// <summary>
        /// Text style for one description fragment; the explicit numbers (bold 0 through none 3)
        /// are what ends up in serialized output, so reordering members would change how existing
        /// fragments are styled.
        /// </summary>
        public enum stringStyle { bold = 0, italic = 1, underline = 2, none = 3 };

        /// <summary>
        /// Root of a rendered description: an ordered list of lines, each line an ordered list of
        /// parts. Description* methods create one and usually add a single line; the move-to-group
        /// description adds several.
        /// </summary>
        public class DescriptionBuilder
        {
            public IList<DescriptionLine> Lines { get; set; }

            /// <summary>
            /// Starts with an empty, writable list so callers can add lines straight away without a
            /// null check.
            /// </summary>
            public DescriptionBuilder()
            {
                this.Lines = new List<DescriptionLine>();
            }

        }


        /// <summary>
        /// One visual line of a description; its parts are rendered in list order, so positional
        /// inserts (as in the inventory condition description) change the reading order.
        /// </summary>
        public class DescriptionLine
        {
            public IList<DescriptionBuilderPart> Parts { get; set; }

            /// <summary>
            /// Starts with an empty list so parts can be added or inserted by index at once.
            /// </summary>
            public DescriptionLine()
            {
                this.Parts = new List<DescriptionBuilderPart>();
            }
        }


        /// <summary>
        /// One fragment of description text. Separator is the text written after Content, so the
        /// final fragment of a sentence usually carries an empty string or "." to avoid a dangling
        /// separator.
        /// </summary>
        public class DescriptionBuilderPart
        {
            public string Content { get; set; }
            public string Separator { get; set; }
            public stringStyle Style { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// CSS class name for the fragment; the code here sets values such as
            /// "resultDetailsTitleProperty", "resultDetailsTitleValue" or "red" to mark items whose
            /// group was deleted.
            /// </summary>
            public string Class { get; set; }
        }

        #endregion



        private const string ComparatorFieldName = "comparator";
        private const string ValueFieldName = "value";
        private const string MoveDeviceChoiceFieldName = "moveDeviceChoice";
        private const string MoveDeviceNbOfGroupsFieldName = "moveDeviceNbOfGroups";
        private const string SelectLevelFieldPrefix = "selectLvl";
        private const string CustomLevelValueFieldPrefix = "valueCustomLvl";

        #region Conditions Wizard Definitions

        /// <summary>
        /// Conformity condition page: a select whose options come from the conformity-details URL
        /// writes the template id into "value", and a radio writes the compliant or not-compliant
        /// ConditionValue as an int string into "comparator", which DescriptionConditionConformity
        /// and SaveConditionInRecipe read back.
        /// </summary>
        public static WizardPage WizardPageConditionsConformity()
        {
            WizardPage ret = new WizardPage("LoadConditionsListChoiceNext");

            IList<IWizardComponent> elements = new List<IWizardComponent>();
            WizardRadioButton choices = new WizardRadioButton("Automatic_Policy_Condition_Type_conformity", ComparatorFieldName);
            var conformityTemplateId = new WizardSelectField("Automatic_Policy_Condition_Type_conformity_select", ValueFieldName);
            conformityTemplateId.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Conformity_EmptyOptionLocalization"];
            // The select is added before the radio, so the template is picked first on the page.
            elements.Add(conformityTemplateId);
            elements.Add(choices);

            ret.Title = "Automatic_Policy_Condition_Choice2";

            conformityTemplateId.SelectValuesUrl = "/AutomaticPolicies/LoadConformityDetailsForConditionList";

            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_conformity_compliant"], Value = ((int)ConditionValue.CONFORMITY_COMPLIANT).ToString() });
            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_conformity_notcompliant"], Value = ((int)ConditionValue.CONFORMITY_NOTCOMPLIANT).ToString() });

            ret.PageElements = elements;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            return ret;
        }

        /// <summary>
        /// Monitoring-rule condition page: the rule id goes into "value" and one of four
        /// ConditionValue codes (incident, not incident, published, not published) into
        /// "comparator", matching the four cases handled by DescriptionConditionMonitoringRule.
        /// </summary>
        public static WizardPage WizardPageConditionsMonitoringRule()
        {
            WizardPage ret = new WizardPage("LoadConditionsListChoiceNext");

            IList<IWizardComponent> elements = new List<IWizardComponent>();
            WizardSelectField monitoringRuleId = new WizardSelectField("Automatic_Policy_Condition_Type_monitoring_select", ValueFieldName);
            monitoringRuleId.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Monitoring_EmptyOptionLocalization"];
            elements.Add(monitoringRuleId);

            ret.Title = "Automatic_Policy_Condition_Choice2";

            monitoringRuleId.SelectValuesUrl = "/AutomaticPolicies/LoadMonitoringRuleDetailsForConditionList";

            WizardRadioButton choices = new WizardRadioButton("Automatic_Policy_Condition_Monitoring_radioButtons", ComparatorFieldName);
            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_monitoring_Incident"], Value = ((int)ConditionValue.MONITORING_INCIDENT).ToString() });

            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_monitoring_notIncident"], Value = ((int)ConditionValue.MONITORING_NOTINCIDENT).ToString() });

            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_monitoring_published"], Value = ((int)ConditionValue.MONITORING_PUBLISHED).ToString() });

            choices.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Condition_Type_monitoring_notpublished"], Value = ((int)ConditionValue.MONITORING_NOTPUBLISHED).ToString() });
            elements.Add(choices);

            ret.PageElements = elements;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            return ret;
        }

        /// <summary>
        /// Builds the first inventory-condition page and, through nested NextPages, the whole chain
        /// behind it: choose an inventory element, then one of its properties, then fill in the
        /// comparison form. The same tree serves the conformity form when forConformityForm is
        /// true, which only swaps localization keys and drops the "type" preview value on later
        /// pages.
        /// </summary>
        public static WizardPage WizardPageConditionsInventory(bool forConformityForm = false)
        {
            string titleNamePage = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Element" : "Automatic_Policy_Condition_inventory_Type_Choice";
            string descriptionNamePage = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Element_Description"
                                                           : "Automatic_Policy_Condition_Choose_InventoryType";
            string inventoryDescriptionKey = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Element_Select" : "Automatic_Policy_Condition_Type_Inventory_select";
            WizardPage ret = new WizardPage(titleNamePage);
            ret.Description = descriptionNamePage;

            WizardSelectField inventoryType = new WizardSelectField(inventoryDescriptionKey, "inventoryType");
            inventoryType.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Inventory_Type_EmptyOptionLocalization"];

            // Properties from every inventory dialog are grouped by tab type and ordered by
            // ConformityUtils.OrderInventoryTypeForConformity; each group becomes an optgroup in
            // the element select.
            foreach (var propertiesOfTab in ConformityUtils.GetPropertiesForAllTypesOfInventoryDatas().GroupBy(d => d.DialogType).OrderBy(x => ConformityUtils.OrderInventoryTypeForConformity(x.Key)))
            {
                string dialogKeyName;
                switch (propertiesOfTab.Key)
                {
                    case TypeOfConformityPropertyTab.BaseHardware:
                        dialogKeyName = Localization.Instance["Conformity_HardwareBase"]; break;
                    case TypeOfConformityPropertyTab.HardDisksAndController:
                        dialogKeyName = Localization.Instance["Conformity_HardwareDIskAndCards"]; break;
                    case TypeOfConformityPropertyTab.Peripherals:
                        dialogKeyName = Localization.Instance["Conformity_Peripherals"]; break;
                    case TypeOfConformityPropertyTab.OsAndSoftward:
                        dialogKeyName = Localization.Instance["Conformity_OsAndSoftware"]; break;
                    case TypeOfConformityPropertyTab.ManagerConfiguration:
                        dialogKeyName = Localization.Instance["Conformity_ManagerConfiguration"]; break;
                    case TypeOfConformityPropertyTab.AgentConfiguration:
                        dialogKeyName = Localization.Instance["Conformity_DeviceConfiguration"]; break;
                    // Tab types without an explicit label fall back to the key "Conformity_" plus
                    // the enum name.
                    default:
                        dialogKeyName = Localization.Instance[string.Format("Conformity_{0}", propertiesOfTab.Key)]; break;
                }

                SelectListWizardItem dialogWizard = new SelectListWizardItem() { Text = dialogKeyName };


                // Elements inside a tab are sorted by their localized name, so option order
                // follows the current UI language.
                foreach (var selectElement in propertiesOfTab.OrderBy(i => Localization.Instance[i.Name]))
                {
                    // The option value is the element's RadioButtonLocalization when set,
                    // otherwise its Name; the same string keys the next page, so both stay
                    // consistent.
                    string choiceValue = (!string.IsNullOrWhiteSpace(selectElement.RadioButtonLocalization)) ? selectElement.RadioButtonLocalization : selectElement.Name;
                    SelectListWizardItem subWizard = new SelectListWizardItem() { Text = selectElement.Name, Value = choiceValue, Localization = true, OptGroup = dialogWizard };
                    inventoryType.SelectElements.Add(subWizard);

                    WizardPage pageChosen = CreateInventoryChoicePage(forConformityForm, selectElement);
                    WizardSelectField subRadioButton = new WizardSelectField("Automatic_Policy_Condition_Property_Inventory_select", "propertyType");
                    subRadioButton.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Inventory_Property_EmptyOptionLocalization"];

                    // The sorted list is assigned back to the element itself, so later reads of
                    // Properties, including CreateInventoryConditionFormPage, see the property
                    // options in this order; tag properties sort by their configured tag name and
                    // others by their localized "_Description" text.
                    selectElement.Properties = selectElement.Properties.OrderBy(d => ConformityUtils.GetTagPropertyName(d.Name) ?? Localization.Instance[d.Name+"_Description"]).ToList();

                    foreach (var prop in selectElement.Properties)
                    {
                        // The option value packs type and name as "Type|Name";
                        // DescriptionConditionInventory and SaveConditionInRecipe split it on '|'
                        // and use the first part as the property type and the last as the
                        // localization.
                        SelectListWizardItem subValueWizard = new SelectListWizardItem() { Text = ConformityUtils.GetTagPropertyName(prop.Name) ?? Localization.Instance[prop.Name + "_Description"], Value = prop.Type + "|" + prop.Name };
                        subRadioButton.SelectElements.Add(subValueWizard);
                        WizardPage pageWizard = CreateInventoryConditionFormPage(forConformityForm, selectElement, prop);
                        // The follow-up page is keyed by the property type, or by the name when
                        // the type is empty, whereas the option value is the combined "Type|Name"
                        // string.
                        string conditionId = (!string.IsNullOrEmpty(prop.Type)) ? prop.Type : prop.Name;
                        subRadioButton.NextPages.Add(new WizardPageConditions(pageWizard, conditionId));
                    }
                    pageChosen.PageElements.Add(subRadioButton);
                    inventoryType.NextPages.Add(new WizardPageConditions(pageChosen, choiceValue));
                }
            }
            ret.PageElements.Add(inventoryType);
            return ret;
        }

        /// <summary>
        /// Second page of the inventory chain: only shows preview values of earlier choices ("type"
        /// unless in conformity-form mode, and "inventoryType"); the caller appends the property
        /// select to it. The inventoryType argument is not read here.
        /// </summary>
        private static WizardPage CreateInventoryChoicePage(bool forConformityForm, ConformityCreationWebDialog inventoryType)
        {
            string titleNamePage = "Automatic_Policy_Condition_inventory_Property_Choice";
            string descriptionNamePage = "Automatic_Policy_Condition_Choose_InventoryType_property";
            string showInventoryTypeTitle = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Element_showValue" : "Automatic_Policy_Type_InputValue";

            WizardPage ret = new WizardPage(titleNamePage);
            ret.Description = descriptionNamePage;
            if (!forConformityForm)
            {
                ret.ShowInputValues.Add(new SelectListWizardItem() { Value = "type", Text = "Automatic_Policy_Condition_InputValue" });
            }
            ret.ShowInputValues.Add(new SelectListWizardItem() { Value = "inventoryType", Text = showInventoryTypeTitle, Localization = true });

            return ret;
        }

        /// <summary>
        /// Third page of the inventory chain: the actual comparison form for one property. Hidden
        /// "valuePropertyType" carries the ConformityPropertyType as an int string, and the
        /// unit-type radio with its comparator and value fields is added last. Properties that are
        /// not identifiers also get a way to pick one specific item through "customItemName".
        /// </summary>
        private static WizardPage CreateInventoryConditionFormPage(bool forConformityForm, ConformityCreationWebDialog inventoryType, ConformityPropertyCreationJson prop)
        {
            string titleNamePage = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Configuration" : "Automatic_Policy_Condition_inventory_Type_Choice";
            string descriptionNamePage = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Configuration_Description" : "Automatic_Policy_Condition_inventory_Type_Choice";
            string showInventoryTypeTitle = forConformityForm ? "Conformity_Form_Rule_Edition_Inventory_Element_showValue" : "Automatic_Policy_Type_InputValue";
            WizardPage ret = new WizardPage(titleNamePage);
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";
            ret.Description = descriptionNamePage;
            if (!forConformityForm)
            {
                ret.ShowInputValues.Add(new SelectListWizardItem() { Value = "type", Text = "Automatic_Policy_Condition_InputValue" });
            }
            ret.ShowInputValues.Add(new SelectListWizardItem() { Value = "inventoryType", Text = showInventoryTypeTitle, Localization = true });
            ret.ShowInputValues.Add(new SelectListWizardItem() { Value = "propertyType", Text = "Automatic_Policy_Proprerty_InputValue" });

            WizardInputField valuePropertyType = new WizardInputField(string.Empty, "valuePropertyType");
            valuePropertyType.Hidden = true;
            valuePropertyType.Value = ((int)prop.PropertyType).ToString();

            IList<IWizardComponent> elements = new List<IWizardComponent>();

            IWizardElement subValueWizardElement = null;

            // Identifier properties describe the item itself, so only non-identifier properties
            // need the item picker and the application scope.
            if (!prop.IsIdentifiantValue)
            {

                // SingleOrDefault requires at most one identifier property per dialog; more than
                // one makes it throw.
                string identifiantProperty = inventoryType.Properties.SingleOrDefault(x => x.IsIdentifiantValue)?.Name;
                // Three cases: a degraded dialog without an identifier gets a select filled from
                // the compliance URL for the property type; otherwise a free-text input
                // autocompletes on the identifier property name.
                if (string.IsNullOrEmpty(identifiantProperty) && inventoryType.RadioButtonDegraded)
                {
                    identifiantProperty = prop.Type.ToString();
                    subValueWizardElement = new WizardSelectField(string.Empty, "customItemName");
                    ((WizardSelectField)subValueWizardElement).SelectValuesUrl = "/Conformity/LoadSelectValuesForCompliance?value=" + identifiantProperty;
                }
                else
                {
                    subValueWizardElement = new WizardInputField(identifiantProperty, "customItemName");
                    ((WizardInputField)subValueWizardElement).Autocomplete = new WizardInputAutocomplete()
                    {
                        AutoCompletePropertyName = identifiantProperty,
                        AutoCompleteUrl = "/Devices/HasPredefinedValues"
                    };
                }

                // Only degraded dialogs place the item picker directly on the page; for the others
                // it is reachable only through the scope radio below.
                if (inventoryType.RadioButtonDegraded)
                {
                    elements.Add(subValueWizardElement);
                }

                // The scope radio exists only for non-degraded dialogs with a
                // RadioButtonLocalization; choosing "One" reveals the item picker right after
                // "applicationScope". For a non-degraded dialog without that localization, the
                // picker built above is attached nowhere.
                WizardRadioButton scopeForConformity = CreateScopeForInventoryConditionForm(inventoryType);
                if (scopeForConformity != null)
                {
                    scopeForConformity.NextElements.Add(new WizardELementCondition(subValueWizardElement, ((int)ConformityValueType.One).ToString()) { AfterElementName = "applicationScope" });
                    elements.Add(scopeForConformity);
                }
            }

            elements.Add(valuePropertyType);

            // For dialogs with an identifier property, the last dotted segment of its type is
            // stored in hidden "customNameType", e.g. type "A.B.Disk" gives "Disk".
            // SaveConditionInRecipe appends it to the property type after ';'.
            ConformityPropertyCreationJson typeProperty = inventoryType.Properties.SingleOrDefault(x => x.IsIdentifiantValue);
            if (typeProperty != null)
            {
                string typeName = typeProperty.Type.Split('.').Last();
                WizardInputField customNameType = new WizardInputField(string.Empty, "customNameType");
                customNameType.Hidden = true;
                customNameType.Value = typeName;
                elements.Add(customNameType);
            }

            var unitTypeChoice = CreateUnitTypeChoiceForConditionForm(prop);
            elements.Add(unitTypeChoice);
            ret.PageElements = elements;

            return ret;
        }

          /// <summary>
          /// Builds the unit-type radio for one property. Each unit type gets its own comparator
          /// select and value input, both shown only when that unit's int value is selected, so
          /// each unit offers only its own comparators and input kind.
          /// </summary>
          private static WizardRadioButton CreateUnitTypeChoiceForConditionForm(ConformityPropertyCreationJson prop)
        {
            WizardRadioButton unitTypeChoice = new WizardRadioButton("Automatic_Policy_Condition_inventory_unitType", "unitType");

            foreach (ConformityUnitTypeAndName unit in prop.UnitTypes)
            {
                WizardSelectField comparatorField = new WizardSelectField("Automatic_Policy_Condition_inventory_comparator", ComparatorFieldName);
                SelectListWizardItem unitTypeElement = new SelectListWizardItem() { Text = Localization.Instance[unit.Name], Value = ((int)unit.Type).ToString() };

                // Between and BetweenEqual are skipped because the form has a single value input
                // and cannot take two bounds.
                foreach (ConformityPropertyTypeAndName oper in ConformityUtils.LoadComparatorListFromTypeIfSpecified(unit.Type))
                {
                    if (oper.Comparator == ConformityOperatorType.BetweenEqual || oper.Comparator == ConformityOperatorType.Between)
                    {
                        continue;
                    }
                    SelectListWizardItem comparatorOption = new SelectListWizardItem() { Text = Localization.Instance[oper.Name], Value = ((int)oper.Comparator).ToString() };
                    comparatorField.SelectElements.Add(comparatorOption);
                }

                unitTypeChoice.SelectElements.Add(unitTypeElement);
                WizardDescriptionText editorUnitTypeInput = BuildUnitTypeDescription(unit.Type);

                WizardInputField valueField = new WizardInputField("Automatic_Policy_Condition_inventory_value", ValueFieldName);
                // The input kind follows the unit: a date picker for ValueAsDate, numeric entry
                // for plain numbers, bytes, KB, MB, GB, TB and MHz; other units such as percent or
                // temperatures stay free text.
                valueField.IsDate = (unit.Type == ConformityUnitType.ValueAsDate);
                valueField.IsNumeric = (unit.Type == ConformityUnitType.ValueAsNumber ||
                                             unit.Type == ConformityUnitType.ValueAsByte ||
                                             unit.Type == ConformityUnitType.ValueAsKB ||
                                             unit.Type == ConformityUnitType.ValueAsMB ||
                                             unit.Type == ConformityUnitType.ValueAsMhz ||
                                             unit.Type == ConformityUnitType.ValueAsGB ||
                                             unit.Type == ConformityUnitType.ValueAsTB);

                valueField.Description = editorUnitTypeInput;

                // The test runs on the property's whole unit list, not on the current unit, so
                // either every value field of this property gets value autocompletion or none
                // does; any unit whose name contains "Common_Unit" turns it off.
                if (prop.UnitTypes.Count(x => x.Name.Contains("Common_Unit")) == 0)
                {
                    valueField.Autocomplete = new WizardInputAutocomplete()
                    {
                        AutoCompletePropertyName = prop.Name,
                        AutoCompleteUrl = "/Devices/HasPredefinedValues"
                    };
                }

                unitTypeChoice.NextElements.Add(new WizardELementCondition(comparatorField, ((int)unit.Type).ToString()));
                unitTypeChoice.NextElements.Add(new WizardELementCondition(valueField, ((int)unit.Type).ToString()));
            }

            return unitTypeChoice;
        }

        /// <summary>
        /// Returns null unless the dialog has a RadioButtonLocalization and is not degraded;
        /// callers must handle the null. Options read "any/each/one" followed by the localized item
        /// kind.
        /// </summary>
        private static WizardRadioButton CreateScopeForInventoryConditionForm(ConformityCreationWebDialog inventoryType)
        {
            WizardRadioButton wizardRadio = null;
            if (!string.IsNullOrWhiteSpace(inventoryType.RadioButtonLocalization) && !inventoryType.RadioButtonDegraded)
            {
                wizardRadio = new WizardRadioButton("EditUser_ApplicationScope", "applicationScope");
                // Distinct removes enum members sharing one underlying value so each scope appears
                // once; only Any, Each and One become options, all other ConformityValueType
                // values are ignored.
                foreach (ConformityValueType scopeElement in Enum.GetValues(typeof(ConformityValueType)).Cast<ConformityValueType>().Distinct())
                {
                    switch (scopeElement)
                    {
                        case ConformityValueType.Any:
                            wizardRadio.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Common_Any_For"] + " " + Localization.Instance[inventoryType.RadioButtonLocalization], Value = ((int)scopeElement).ToString() });
                            break;
                        case ConformityValueType.Each:
                            wizardRadio.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Common_Each_For"] + " " + Localization.Instance[inventoryType.RadioButtonLocalization], Value = ((int)scopeElement).ToString() });
                            break;
                        case ConformityValueType.One:
                            wizardRadio.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Common_One_For"] + " " + Localization.Instance[inventoryType.RadioButtonLocalization], Value = ((int)scopeElement).ToString() });
                            break;
                    }
                }
            }
            return wizardRadio;
        }

        /// <summary>
        /// Returns a helper text for string, percent, temperature and MHz units and null for every
        /// other unit, which leaves the value field without a description.
        /// </summary>
        private static WizardDescriptionText BuildUnitTypeDescription(ConformityUnitType type)
        {
            WizardDescriptionText editorUnitTypeInput = new WizardDescriptionText();

            switch (type)
            {
                case ConformityUnitType.ValueAsString:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_String"];
                    break;
                case ConformityUnitType.ValueAsPourcent:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_Percentage"];
                    break;
                case ConformityUnitType.ValueAsCelcius:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_Celcius"];
                    break;
                case ConformityUnitType.ValueAsFarenheit:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_Farenheit"];
                    break;
                case ConformityUnitType.ValueAsKelvin:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_Kelvin"];
                    break;
                case ConformityUnitType.ValueAsMhz:
                    editorUnitTypeInput.Content = Localization.Instance["Automatic_Policy_UnitType_MegaHertz"];
                    break;
                default:
                    editorUnitTypeInput = null;
                    break;
            }

            return editorUnitTypeInput;
        }
        #endregion

        #region recipePoco methods
        /// <summary>
        /// Decides whether the current user may only see, not fully edit, a recipe: any action,
        /// trigger or condition referring to something outside the user's roles or scope sets the
        /// result to true. Checks accumulate, nothing resets the flag to false, and the DAO context
        /// is only read.
        /// </summary>
        internal static bool GetDegradedStateForRecipe(RecipePoco recipePoco, UserPoco userPoco, DaoContext daoContext, ref int privileges)
        {
            bool isDegraded = false;

            // Actions: a deploy-rule action needs monitoring-rule visibility and the rule in
            // scope, a template action needs task-template visibility and scope, and a move action
            // needs group management rights and the group in scope.
            foreach (TrigActSettingsPoco actionsTrigger in recipePoco.ActionsSetting)
            {
                int actionType = actionsTrigger.TypeTrigActSetting;

                if (actionType == (int)ActionType.DeployRule)
                {
                    DeployRuleAction ruleAssociated = actionsTrigger.Settings as DeployRuleAction;
                    if (ruleAssociated != null)
                    {
                        var dao = daoContext.Create<DaoMonitoringRule>();
                        isDegraded |= (!RoleUtils.CanSeeMonitoringRule(userPoco) || !ScopeUtils.IsMonitoringRuleInUserScope(ruleAssociated.RuleId, userPoco, dao));
                    }
                }
                if (actionType == (int)ActionType.ExecuteTemplate)
                {
                    ExecuteTemplateAction ruleExecuteTemplateAction = actionsTrigger.Settings as ExecuteTemplateAction;
                    if (ruleExecuteTemplateAction != null)
                    {
                        isDegraded |= (!RoleUtils.CanSeeTaskTemplate(userPoco) || !ScopeUtils.IsTaskTemplateInUserScope(ruleExecuteTemplateAction.TemplateId, userPoco, daoContext));
                    }
                }
                if (actionType == (int)ActionType.MoveInGroup)
                {
                    AgentToManualGroupAction moveInGroupAction = actionsTrigger.Settings as Miletia.Manager.AutomaticPolicies.Action.AgentToManualGroupAction;
                    if (moveInGroupAction != null)
                    {
                        isDegraded |= (!RoleUtils.CanManageGroups(userPoco) || !ScopeUtils.IsGroupInUserScope(moveInGroupAction.GroupId, userPoco, daoContext));
                    }
                }

            }

            // The privileges value comes in from the caller and is raised to Confirm only for an
            // enrollment trigger the user may enroll, or a group trigger whose group is in the
            // user's scope. If it still equals Refuse afterwards, for instance because the caller
            // passed Refuse for a hello trigger, the recipe is degraded.
            int triggerType = recipePoco.TriggerSetting.TypeTrigActSetting;
            if (triggerType == (int)TriggerType.AgentEnrolled)
            {
                if (RoleUtils.CanEnrollDevices(userPoco))
                {
                    privileges = (int)RecipePoco.PrivilegesState.Confirm;
                }
                else
                {
                    isDegraded = true;
                }
            }
            if (triggerType == (int)TriggerType.AgentInGroup && ScopeUtils.IsGroupInUserScope(recipePoco.TriggerSetting.TemplateId, userPoco, daoContext))
            {
                privileges = (int)RecipePoco.PrivilegesState.Confirm;
            }

            if (privileges == (int)RecipePoco.PrivilegesState.Refuse)
            {
                isDegraded = true;
            }

            // Conditions are checked by their TemplateId: conformity conditions need template
            // visibility and scope, monitoring-rule conditions need rule visibility and scope;
            // inventory conditions are not checked here.
            foreach (TrigActSettingsPoco setting in recipePoco.ConditionSetting)
            {
                int typeOfCondition = setting.TypeTrigActSetting;
                if (typeOfCondition == (int)ConditionType.Conformity &&
                    (!RoleUtils.CanSeeConformityTemplate(userPoco) || !ScopeUtils.IsConformityTemplateInScope(setting.TemplateId, userPoco, daoContext)))
                {
                    isDegraded = true;
                }
                var dao = daoContext.Create<DaoMonitoringRule>();
                if (typeOfCondition == (int)ConditionType.MonitoringRule && (!RoleUtils.CanSeeMonitoringRule(userPoco) || !ScopeUtils.IsMonitoringRuleInUserScope(setting.TemplateId, userPoco, dao)))
                {
                    isDegraded = true;
                }
            }

            return isDegraded;
        }

        /// <summary>
        /// Builds the list-row model for a recipe stored with a single ActionSetting. Names of the
        /// watched group, target group, rule or template are looked up through the DAOs, and a
        /// missing record simply leaves the corresponding value unset.
        /// </summary>
        public static AutoPoliciesModel GetOldPolicyFormat(RecipePoco recipePoco, IPrincipal user, IDaoContext context)
        {
            AutoPoliciesModel recipeModel = new AutoPoliciesModel();
            DaoGroupManual daoGroupManual = context.Create<DaoGroupManual>();
            DaoTemplate daoTemplate = context.Create<DaoTemplate>();
            DaoMonitoringRule daoMonitoringRule = context.Create<DaoMonitoringRule>();

            //Get global parameters
            recipeModel.id = recipePoco.Id;
            ISettings actionSettings = recipePoco.ActionSetting.Settings;
            ISettings triggerSettings = recipePoco.TriggerSetting.Settings;
            ActionType actionType = (ActionType)(recipePoco.ActionSetting.TypeTrigActSetting);
            TriggerType triggerType = (TriggerType)(recipePoco.TriggerSetting.TypeTrigActSetting);

            recipeModel.dateToSort = recipePoco.CreateDate;
            recipeModel.modifiedDate = recipePoco.ModifiedDate;
            // Dates are formatted with the current culture for display, while the raw DateTime
            // values are kept in separate sort fields so sorting does not depend on the display
            // format.
            recipeModel.dateToShow = recipePoco.CreateDate.ToString(CultureInfo.CurrentCulture);

            // The localized trigger label has every "..." removed so it reads as a finished phrase
            // in the list.
            recipeModel.triggerExpression = LocalizationManager.Instance["AutoPolicies_" + triggerType.StoredName()].Replace("...", string.Empty);
            recipeModel.count = recipePoco.TotalRunCount;
            recipeModel.lastDateToSort = recipePoco.LastRunningDate;
            recipeModel.lastDateToShow = recipePoco.LastRunningDate.ToString(CultureInfo.CurrentCulture);

            switch (triggerType)
            {
                case TriggerType.AgentEnrolled:
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Enroll"];
                    break;

                case TriggerType.AgentInGroup:
                    AgentInGroupTrigger trigger = (AgentInGroupTrigger)triggerSettings;
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Group"];
                    GroupManual group = daoGroupManual.Get(trigger.GroupWatchedId);
                    recipeModel.triggerValue = group != null ? group.Name : null;
                    break;

                case TriggerType.AgentHello:
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Hello"];
                    break;
                case TriggerType.AgentChanged:
                    // Inventory-change triggers expose four display parts: a fixed lead text, the
                    // localized watched value, the comparison phrase from GetExpression and the
                    // expected value as entered.
                    AgentChangedTrigger agentChangedTrigger = (AgentChangedTrigger)triggerSettings;
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Change"];
                    recipeModel.triggerValue1 = LocalizationManager.Instance["Automatic_Policy_TriggerDeviceInventory_value_Trigger_Description"];
                    recipeModel.triggerValue = LocalizationManager.Instance.GetGroupAutoLocalization(agentChangedTrigger.ValueToWatch);
                    recipeModel.triggerValue2 = string.Format("{0}", GetExpression(agentChangedTrigger.Condition));
                    recipeModel.triggerValue3 = string.Format("{0}", agentChangedTrigger.ValueExpected);
                    break;
            }

            if (recipePoco.ActionSetting != null)
            {
                // The generic localized action label is replaced below by a more specific text for
                // move, deploy-rule and template actions; only other action types keep it.
                recipeModel.actionExpression = LocalizationManager.Instance["Automatic_Policy_Action_" + actionType.StoredName()].Replace("...", string.Empty);
                switch (actionType)
                {
                    case ActionType.MoveInGroup:
                        GroupManual groupAction = daoGroupManual.Get(((AgentToManualGroupAction)actionSettings).GroupId);
                        recipeModel.actionExpression = LocalizationManager.Instance["Automatic_Policy_Action_MoveToGroup"];
                        if (groupAction != null)
                        {
                            recipeModel.actionValue = groupAction.Name;
                        }
                        break;
                    case ActionType.DeployRule:
                        recipeModel.actionExpression = LocalizationManager.Instance["AutomaticPolicy_OldRecipe_DeployRule"];
                        MonitoringRulePoco ruleAction = daoMonitoringRule.Get(((DeployRuleAction)actionSettings).RuleId);
                        if (ruleAction != null)
                        {
                            recipeModel.actionValue = ruleAction.Name;
                        }
                        break;
                    case ActionType.ExecuteTemplate:
                        recipeModel.actionExpression = LocalizationManager.Instance["AutomaticPolicy_OldRecipe_DeployTaskTemplate"];
                        TemplatePoco templateAction = daoTemplate.Get(((ExecuteTemplateAction)actionSettings).TemplateId);
                        if (templateAction != null)
                        {
                            recipeModel.actionValue = templateAction.Name;
                        }
                        break;
                }
            }

            return recipeModel;
        }

        #region refresh inventory for action

        /// <summary>
        /// Refresh-inventory actions have no parameters, so the description is one fixed sentence
        /// whatever the form data.
        /// </summary>
        public static DescriptionBuilder DescriptionActionRefreshInventory(IList<JsonFormResult> dataJson, DaoContext context)
        {

            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line1 = new DescriptionLine();

            line1.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_RefreshInventory_Action"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = string.Empty });

            description.Lines.Add(line1);
            return description;
        }

        #endregion

        /// <summary>
        /// Builds the list-row model for recipes with a name and description; unlike
        /// GetOldPolicyFormat it makes no database lookups, and triggerValue and recipeCategory get
        /// the same localized trigger label.
        /// </summary>
        public static AutoPoliciesModel GetNewPolicyFormat(RecipePoco recipePoco, IPrincipal user, IDaoContext context)
        {
            AutoPoliciesModel recipeModel = new AutoPoliciesModel();
            recipeModel.id = recipePoco.Id;
            TriggerType triggerType = (TriggerType)(recipePoco.TriggerSetting.TypeTrigActSetting);

            recipeModel.dateToSort = recipePoco.CreateDate;
            recipeModel.modifiedDate = recipePoco.ModifiedDate;
            recipeModel.dateToShow = recipePoco.CreateDate.ToString(CultureInfo.CurrentCulture);

            recipeModel.triggerExpression = LocalizationManager.Instance["AutoPolicies_" + triggerType.StoredName()].Replace("...", string.Empty);
            recipeModel.count = recipePoco.TotalRunCount;
            recipeModel.lastDateToSort = recipePoco.LastRunningDate;
            recipeModel.lastDateToShow = recipePoco.LastRunningDate.ToString(CultureInfo.CurrentCulture);
            recipeModel.title = recipePoco.Name;
            recipeModel.description = recipePoco.Description;

            switch (triggerType)
            {
                case TriggerType.AgentEnrolled:
                    recipeModel.triggerValue = LocalizationManager.Instance["AutoPolicies_Trigger_Enroll"];
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Enroll"];
                    break;

                case TriggerType.AgentInGroup:
                    recipeModel.triggerValue = LocalizationManager.Instance["AutoPolicies_Trigger_Group"];
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Group"];
                    break;

                case TriggerType.AgentHello:
                    recipeModel.triggerValue = LocalizationManager.Instance["AutoPolicies_Trigger_Hello"];
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Hello"];
                    break;
                case TriggerType.AgentChanged:
                    recipeModel.triggerValue = LocalizationManager.Instance["AutoPolicies_Trigger_Change"];
                    recipeModel.recipeCategory = LocalizationManager.Instance["AutoPolicies_Trigger_Change"];
                    break;
            }
            return recipeModel;
        }
        #endregion

        /// <summary>
        /// Turns a trigger comparison into readable text. Equal and NotEqual are built from three
        /// words ("is equal to", "is different from"), the string operators get a trailing
        /// "with"-style word, Less and Match use a single key; any other value yields an empty
        /// string.
        /// </summary>
        public static string GetExpression(ExpressionCondition operatorCondition)
        {
            string description = string.Empty;

            switch (operatorCondition)
            {
                case ExpressionCondition.Equal:
                    description = string.Format("{0} {1} {2}", LocalizationManager.Instance["Common_Is"],
                                 LocalizationManager.Instance["Common_EqualF"],LocalizationManager.Instance["Common_To"]);
                    break;
                case ExpressionCondition.Less:
                    description = LocalizationManager.Instance["Common_"+ExpressionCondition.Less.ToString()];
                    break;
                case ExpressionCondition.NotEqual:
                    description = string.Format("{0} {1} {2}", LocalizationManager.Instance["Common_Is"],
                                 LocalizationManager.Instance["Common_DifferentF"], LocalizationManager.Instance["Common_From"]);
                    break;

                case ExpressionCondition.StartWith:
                    description = string.Format("{0} {1}", LocalizationManager.Instance["Common_"+ExpressionCondition.StartWith.ToString()],
                        LocalizationManager.Instance["Common_WithStartEnd"]);
                    break;
                case ExpressionCondition.EndWith:
                    description = string.Format("{0} {1}", LocalizationManager.Instance["Common_"+ ExpressionCondition.EndWith.ToString ()],
                        LocalizationManager.Instance["Common_WithStartEnd"]) ;
                    break;
                case ExpressionCondition.Contains:
                    description = string.Format("{0} {1}", LocalizationManager.Instance["Common_" + ExpressionCondition.Contains.ToString()],
                        LocalizationManager.Instance["Common_WithStartEnd"]);
                    break;
                case ExpressionCondition.DoesNotContain:
                    description = string.Format("{0} {1}", LocalizationManager.Instance["Common_" + ExpressionCondition.DoesNotContain.ToString()],
                        LocalizationManager.Instance["Common_WithStartEnd"]);
                    break;
                case ExpressionCondition.Match:
                    description = LocalizationManager.Instance["Common_" + ExpressionCondition.Match.ToString()];
                    break;

            }

            return description;
        }


        /// <summary>
        /// Template action page: a select filled from the task-template URL writes the template id
        /// into "value", which ConfigurePlayTemplateAction parses with GetInt.
        /// </summary>
        public static WizardPage WizardPageActionPlayTemplate()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Action_Configure");

            IList<IWizardComponent> elements = new List<IWizardComponent>();
            WizardSelectField taskTemplateId = new WizardSelectField("Automatic_Policy_Action_Configure__PlayTemplate", ValueFieldName);
            elements.Add(taskTemplateId);

            taskTemplateId.SelectValuesUrl = "/AutomaticPolicies/LoadTaskTemplatesDetails";

            ret.PageElements = elements;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            return ret;
        }

        /// <summary>
        /// Notification page: a multi-select, so each chosen mail group becomes its own "value"
        /// entry in the submitted list; ConfigureNotificationAction and
        /// DescriptionActionSendNotification therefore read it with Where instead of
        /// SingleOrDefault.
        /// </summary>
        public static WizardPage WizardPageActionSendNotification()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Action_Configure");

            IList<IWizardComponent> elements = new List<IWizardComponent>();
            var groupsNotifications = new WizardSelectField("Automatic_Policy_Action_Configure_Notification", ValueFieldName);
            groupsNotifications.Multiple = true;
            elements.Add(groupsNotifications);

            groupsNotifications.SelectValuesUrl = "/AutomaticPolicies/LoadGroupsNotifications";

            ret.PageElements = elements;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            return ret;
        }

        /// <summary>
        /// Move-to-group page: a group search plus a radio choosing between an existing group and a
        /// new custom group tree. The tree choice reveals a level-count radio, and each count
        /// reveals its own select and input per level.
        /// </summary>
        public static WizardPage WizardPageActionMoveGroup()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Action_Configure");

            var choice = new WizardRadioButton(string.Empty, MoveDeviceChoiceFieldName);
            SelectListWizardItem newGroup = new SelectListWizardItem() { Text = Localization.Instance["action_moveToGroup_option_newGroup"], Value = ((int)MoveGroupChoice.MoveAgentCustomGroupTree).ToString() };
            SelectListWizardItem existingGroup = new SelectListWizardItem() { Text = Localization.Instance["action_moveToGroup_option_existingGroup"], Value = ((int)MoveGroupChoice.MoveAgentInSelectedGroup).ToString() };

            choice.SelectElements.Add(existingGroup);
            choice.SelectElements.Add(newGroup);

            var groupSearchAutocomplete = new WizardInputField("Automatic_Policy_Action_Configure__MoveGroup", "groupSearch");
            // The autocomplete names the "value" field as its property; ConfigureMoveGroupAction
            // reads the group id from "value" when saving.
            groupSearchAutocomplete.Autocomplete = new WizardInputAutocomplete() { AutoCompletePropertyName = ValueFieldName, AutoCompleteUrl = "/AutomaticPolicies/LoadGroupsWithRootGroup", AutoCompleteSearch = true };

            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            ret.PageElements.Add(groupSearchAutocomplete);
            ret.PageElements.Add(choice);

            var numberChoice = new WizardRadioButton("action_moveToGroup_radiobutton_level_title", MoveDeviceNbOfGroupsFieldName);

            // For every count i from 1 to 5 a fresh set of i level selects is created and tied to
            // that count, so 15 selects exist in total and only the set matching the chosen count
            // is shown; e.g. choosing 3 shows "selectLvl1" to "selectLvl3".
            for (int i = 1; i <= 5; i++)
            {
                SelectListWizardItem levelsChoice = new SelectListWizardItem() { Text = i.ToString(), Value = i.ToString() };
                numberChoice.SelectElements.Add(levelsChoice);

                for (int j = 1; j <= i; j++)
                {
                    var customLevelList = new WizardSelectField("action_moveToGroup_radiobutton_level_select_title" + j.ToString(), SelectLevelFieldPrefix + j.ToString());
                    // Each level select includes the custom entry whose value is "-1"; picking it
                    // reveals the free-text "valueCustomLvl" input of the same level.
                    customLevelList.SelectElements = LoadAgentChangedValueToWatch(true);

                    customLevelList.EmptyOptionLocalization = Localization.Instance["scenario_inventoryValue_option_empty"];
                    var customLevelInput = new WizardInputField("action_moveToGroup_radiobutton_level_input_title" + j.ToString(), CustomLevelValueFieldPrefix + j.ToString());

                    customLevelList.NextElements.Add(new WizardELementCondition(customLevelInput, "-1") { AfterElementName = SelectLevelFieldPrefix + j.ToString() });
                    numberChoice.NextElements.Add(new WizardELementCondition(customLevelList, i.ToString()));
                }
            }

            // The level count only appears when the custom-tree option is chosen; choosing an
            // existing group hides it.
            choice.NextElements.Add(new WizardELementCondition(numberChoice, ((int)MoveGroupChoice.MoveAgentCustomGroupTree).ToString()));
            return ret;
        }

        /// <summary>
        /// Deploy-rule page: the radio stores RULE_ADD or RULE_REMOVE in "comparator" and the rule
        /// select stores the rule id in "value"; the rule list reuses the monitoring-rule URL of
        /// the condition page.
        /// </summary>
        public static WizardPage WizardPageActionDeployRule()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Action_Configure");

            IList<IWizardComponent> elements = new List<IWizardComponent>();
            var addOrRemove = new WizardRadioButton(null, ComparatorFieldName);

            addOrRemove.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Action_Configure__DeployRule_Add"], Value = ((int)ConditionValue.RULE_ADD).ToString() });
            addOrRemove.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Action_Configure__DeployRule_Remove"], Value = ((int)ConditionValue.RULE_REMOVE).ToString() });

            var monitoringRuleId = new WizardSelectField("Automatic_Policy_Action_Configure__DeployRule", ValueFieldName);

            elements.Add(addOrRemove);
            elements.Add(monitoringRuleId);

            monitoringRuleId.SelectValuesUrl = "/AutomaticPolicies/LoadMonitoringRuleDetailsForConditionList";

            ret.PageElements = elements;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            return ret;
        }

        #region Get actions, conditions and triggers from database (for wizard edition)

        /// <summary>
        /// Reads a single named field and parses it as enum T. Enum.TryParse accepts both member
        /// names and numeric strings, including numbers that match no member. A missing field gives
        /// null and fails the parse, so absence is reported as an InvalidCastException;
        /// SingleOrDefault throws if the name occurs twice.
        /// </summary>
        private static T GetEnum<T>(IList<JsonFormResult> dataJson, string property) where T : struct
        {
            T result;
            if (!Enum.TryParse(dataJson.SingleOrDefault(x => x.name == property)?.value, out result))
            {
                throw new InvalidCastException("The " + property + " value is not a valid " + typeof(T).Name + " value");
            }
            return result;
        }

        /// <summary>
        /// Integer counterpart of GetEnum with the same rules: a missing, duplicate or non-numeric
        /// field throws, so callers use it only for fields the form always sends exactly once.
        /// </summary>
        private static int GetInt(IList<JsonFormResult> dataJson, string property)
        {
            int result;
            if (!int.TryParse(dataJson.SingleOrDefault(x => x.name == property)?.value, out result))
            {
                throw new InvalidCastException("The " + property + " value is not a valid int");
            }
            return result;
        }

        /// <summary>
        /// Reads the comparator code and rule id, then renders "&lt;title&gt; &lt;rule name&gt;
        /// is/is not &lt;state&gt;." A deleted rule shows the not-found label instead of failing; a
        /// comparator outside the four monitoring values adds no state part.
        /// </summary>
        public static DescriptionBuilder DescriptionConditionMonitoringRule(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            ConditionValue comparatorOp = GetEnum<ConditionValue>(dataJson, ComparatorFieldName);

            int monitoringRuleCondition = GetInt(dataJson, ValueFieldName);


            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Condition_Type_monitoring_Description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " ", Class = "resultDetailsTitleProperty" });

            var daoMonitoringRule = context.Create<DaoMonitoringRule>();
            MonitoringRulePoco monitoringRulePoco = daoMonitoringRule.Get(monitoringRuleCondition);

            string monitoringRuleName = (monitoringRulePoco != null) ? monitoringRulePoco.Name : Localization.Instance["condition_list_item_not_found"];
            line.Parts.Add(new DescriptionBuilderPart() { Content = monitoringRuleName, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " " });


            switch (comparatorOp)
            {
                case ConditionValue.MONITORING_INCIDENT:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_Is"], Localization.Instance["Automatic_Policy_Condition_Type_monitoring_Incident"]), Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = "." });
                    break;

                case ConditionValue.MONITORING_NOTINCIDENT:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_IsNot"], Localization.Instance["Automatic_Policy_Condition_Type_monitoring_Incident"]), Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = "." });
                    break;

                case ConditionValue.MONITORING_PUBLISHED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_Is"], Localization.Instance["Automatic_Policy_Condition_Type_monitoring_published"]), Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = "." });
                    break;

                case ConditionValue.MONITORING_NOTPUBLISHED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_IsNot"], Localization.Instance["Automatic_Policy_Condition_Type_monitoring_published"]), Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = "." });
                    break;

            }

            description.Lines.Add(line);

            return description;
        }

        /// <summary>
        /// Converts each stored action back into the form fields that its wizard page produces, so
        /// the editor can reopen a saved recipe. Each action becomes one
        /// JsonFormResultListAndDescription with "id" and "type" plus type-specific fields.
        /// </summary>
        internal static JsonRuleFormResultContent EditionGetActionsData(RecipePoco recipe, DaoContext context, UserPoco user)
        {
            Logger.GetLogger().Info(string.Format("Load actions from scenario '{0}' (id: {1})", recipe.Name, recipe.Id));
            JsonRuleFormResultContent result = new JsonRuleFormResultContent() { name = "actions" };
            foreach (TrigActSettingsPoco action in recipe.ActionsSetting)
            {
                List<JsonFormResult> fields = new List<JsonFormResult>();
                JsonFormResult idField = new JsonFormResult() { name = "id", value = action.Id.ToString() };
                JsonFormResult typeField = new JsonFormResult() { name = "type", value = action.TypeTrigActSetting.ToString() };
                JsonFormResult valueField = new JsonFormResult() { name = ValueFieldName };

                // Move actions default to the existing-group choice; any stored per-level settings
                // switch the choice to the custom tree and add the level count plus one
                // "selectLvl"/"valueCustomLvl" pair per level, numbered from 1 in stored order,
                // mirroring SetCustomGroupTreeSettings.
                AgentToManualGroupAction moveAction = action.Settings as AgentToManualGroupAction;
                if (moveAction != null)
                {
                    JsonFormResult choiceField = new JsonFormResult() { name = MoveDeviceChoiceFieldName,};
                    choiceField.value = ((int)MoveGroupChoice.MoveAgentInSelectedGroup).ToString();
                    valueField.value = ((AgentToManualGroupAction)(action.Settings)).GroupId.ToString();

                    GroupManual group = context.Create<DaoGroupManual>().Get(((AgentToManualGroupAction)(action.Settings)).GroupId);
                    // The root group is shown with the "all groups" label, and the group's full
                    // path goes into the field description; a missing group leaves both name and
                    // path null.
                    string existingGroupName = group?.Name == GroupManual.ROOT_GROUP ? Localization.Instance["GroupsController_all_groups"] : group?.Name;
                    JsonFormResult groupSearchField = new JsonFormResult() { name = "groupSearch", value = existingGroupName, description = group != null ? ScopeUtils.GetGroupFullPath(group, user, context) : null };

                    if (moveAction.Settings != null && moveAction.Settings.Count() > 0)
                    {
                        JsonFormResult nbOfGroupChoice = new JsonFormResult() { name = MoveDeviceNbOfGroupsFieldName, value = moveAction.Settings.Count().ToString() };
                        fields.Add(nbOfGroupChoice);

                        choiceField.value = ((int)MoveGroupChoice.MoveAgentCustomGroupTree).ToString();
                        int lvl = 1;
                        foreach (var setting in moveAction.Settings)
                        {
                            JsonFormResult customLevelValue = new JsonFormResult() { name = CustomLevelValueFieldPrefix + lvl, value = setting.CustomGroupName };
                            JsonFormResult customLevel = new JsonFormResult() { name = SelectLevelFieldPrefix + lvl, value = setting.Expression };
                            lvl++;
                            fields.Add(customLevelValue);
                            fields.Add(customLevel);
                        }
                    }
                    fields.Add(choiceField);
                    fields.Add(groupSearchField);
                }
                // Template and deploy-rule actions keep their id in "value"; deploy-rule also
                // restores "comparator" so the add/remove radio is reselected.
                if (action.Settings is ExecuteTemplateAction)
                {
                    valueField.value = ((ExecuteTemplateAction)(action.Settings)).TemplateId.ToString();
                }
                DeployRuleAction deployRuleAction = action.Settings as DeployRuleAction;
                if (deployRuleAction != null)
                {
                    JsonFormResult comparatorField = new JsonFormResult() { name = ComparatorFieldName, value = ((int)(deployRuleAction).Comparator).ToString() };
                    valueField.value = ((DeployRuleAction)(action.Settings)).RuleId.ToString();
                    fields.Add(comparatorField);
                }
                fields.Add(idField);
                fields.Add(typeField);
                SendNotificationAction sendNotificationAction = action.Settings as SendNotificationAction;
                if (sendNotificationAction != null)
                {
                    List<JsonFormResult> notificationValues = new List<JsonFormResult>();
                    // Stored mail group ids are strings; entries that do not parse as integers are
                    // dropped and each remaining one becomes its own "value" field, the same shape
                    // the multi-select submits.
                    foreach (int i in sendNotificationAction.MailGroupsId.Select(x =>
                            {
                                int integerNotificationGroup;
                                if (!int.TryParse(x, out integerNotificationGroup)) return (int?)null;
                                return integerNotificationGroup;
                            })
                            .Where(x => x.HasValue)
                            .Select(x => x.Value).ToArray())
                    {
                        notificationValues.Add(new JsonFormResult()
                        {
                            name = ValueFieldName,
                            value = string.Format("{0}", i)
                        });
                    }
                    foreach (var group in notificationValues)
                    {
                        fields.Add(group);
                    }

                }
                else
                {
                    // Refresh-inventory actions have no value, so "value" is left out for them;
                    // every other action except notifications gets it, even when nothing filled
                    // it.
                    if (!(action.Settings is RefreshInventoryAction))
                        fields.Add(valueField);
                }


                JsonFormResultListAndDescription dataResult = new JsonFormResultListAndDescription() { dataJson = fields };
                result.ListOfContents.Add(dataResult);
                // Descriptions are rebuilt for every entry collected so far on each pass, so after
                // the last action every entry holds a description.
                BuildDescriptionFromJsonRuleFormResultContent(result, context, user);
            }
            return result;
        }

        /// <summary>
        /// Converts the stored trigger back into wizard fields. "value" starts as the trigger's
        /// TemplateId and is replaced by the watched group id for group triggers; inventory-change
        /// triggers restore their scope and, for a specific value, the watched value, comparator
        /// and expected value.
        /// </summary>
        internal static JsonRuleFormResultContent EditionGetTriggerData(RecipePoco recipe, DaoContext context, UserPoco user)
        {
            Logger.GetLogger().Info(string.Format("Load trigger info from scenario '{0}' (id: {1})", recipe.Name, recipe.Id));
            JsonRuleFormResultContent result = new JsonRuleFormResultContent() { name = "trigger" };
            TrigActSettingsPoco trigger = recipe.TriggerSetting;
            List<JsonFormResult> fields = new List<JsonFormResult>();
            JsonFormResult idField = new JsonFormResult() { name = "id", value = trigger.Id.ToString() };
            JsonFormResult typeField = new JsonFormResult() { name = "type", value = trigger.TypeTrigActSetting.ToString() };
            JsonFormResult valueField = new JsonFormResult() { name = ValueFieldName, value = trigger.TemplateId.ToString() };


            fields.Add(idField);
            fields.Add(typeField);
            fields.Add(valueField);
            AgentChangedTrigger changedTrigger = trigger.Settings as AgentChangedTrigger;
            if (changedTrigger != null)
            {
                // The stored AnyValue flag maps back to the scope radio: true selects AnyChange,
                // false selects ValueChange, which is what SaveTriggerInRecipe compares against.
                int anyValue = ((changedTrigger.AnyValue) ? (int)AgentWatchedGroupChoice.AnyChange : (int)AgentWatchedGroupChoice.ValueChange);
                JsonFormResult agentChangedScopeField = new JsonFormResult() { name = "agentChangedScope", value = anyValue.ToString() };
                fields.Add(agentChangedScopeField);

                if (!changedTrigger.AnyValue)
                {
                    JsonFormResult valueToWatchField = new JsonFormResult() { name = "valueToWatch", value = changedTrigger.ValueToWatch };
                    JsonFormResult comparatorField = new JsonFormResult() { name = ComparatorFieldName, value = (((int)(changedTrigger).Condition).ToString()) };
                    JsonFormResult valueExpectedField = new JsonFormResult() { name = "valueExpected", value = changedTrigger.ValueExpected };
                    fields.Add(valueToWatchField);
                    fields.Add(comparatorField);
                    fields.Add(valueExpectedField);
                }
            }
            else
            {
                AgentInGroupTrigger inGroupTrigger = trigger.Settings as AgentInGroupTrigger;
                if (inGroupTrigger != null)
                {
                    valueField.value = inGroupTrigger.GroupWatchedId.ToString();
                    // A group trigger without a loaded watched group is shown as "any group",
                    // otherwise as "one group".
                    int anyGroup = (inGroupTrigger.GroupWatched == null) ? (int)GroupWatchedChoice.GroupWatchedAny : (int)GroupWatchedChoice.GroupWatchedOne;
                    JsonFormResult agentChangedScopeField = new JsonFormResult() { name = "agentInGroupChoice", value = anyGroup.ToString() };
                    fields.Add(agentChangedScopeField);
                }
            }

            JsonFormResultListAndDescription dataResult = new JsonFormResultListAndDescription() { dataJson = fields };
            result.ListOfContents.Add(dataResult);
            BuildDescriptionFromJsonRuleFormResultContent(result, context, user);

            return result;
        }

        /// <summary>
        /// Group trigger page: a radio between any group and one group; choosing one group reveals
        /// a group select writing the id to "value" right after the radio.
        /// </summary>
        internal static WizardPage WizardTriggerAgentInGroup()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Trigger_Inventory_Change_Scope_Title_Step") { Description = "Automatic_Policy_Trigger_Inventory_Change_Scope_Title" };

            IList<IWizardComponent> list = new List<IWizardComponent>();
            WizardRadioButton scopeTrigger = new WizardRadioButton("Automatic_Policy_Trigger_Inventory_Change_Scope_RadioButton", "agentInGroupChoice");

            scopeTrigger.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Trigger_Agent_In_Group_Scope_RadioButton"], Value = ((int)GroupWatchedChoice.GroupWatchedAny).ToString() });
            scopeTrigger.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Trigger_Agent_In_Group_OneGroup_RadioButton"], Value = ((int)GroupWatchedChoice.GroupWatchedOne).ToString() });

            var groupId = new WizardSelectField("Automatic_Policy_Action_Configure__MoveGroup", "value");
            groupId.SelectValuesUrl = "/AutomaticPolicies/LoadGroups";
            groupId.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Action_Group_EmptyOptionLocalization"];

            scopeTrigger.NextElements.Add(new WizardELementCondition(groupId, ((int)GroupWatchedChoice.GroupWatchedOne).ToString()) { AfterElementName = "agentInGroupChoice" });
            list.Add(scopeTrigger);

            ret.PageElements = list;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";
            return ret;
        }

        /// <summary>
        /// Converts stored conditions back into wizard fields and keeps each condition's group id
        /// on its entry. Conformity and monitoring conditions restore "comparator" and "value";
        /// inventory conditions restore the full set of fields their wizard page submits. The ref
        /// warn flag is set when an inventory condition has no property type.
        /// </summary>
        internal static JsonRuleFormResultContent EditionGetConditionsData(RecipePoco recipe, DaoContext context, UserPoco user, ref bool warn)
        {
            Logger.GetLogger().Info(string.Format("Load conditions from scenario '{0}' (id: {1})", recipe.Name, recipe.Id));
            JsonRuleFormResultContent result = new JsonRuleFormResultContent() { name = "conditions" };
            foreach (TrigActSettingsPoco condition in recipe.ConditionSetting)
            {
                List<JsonFormResult> fields = new List<JsonFormResult>();
                JsonFormResult idField = new JsonFormResult() { name = "id", value = condition.Id.ToString() };
                JsonFormResult typeField = new JsonFormResult() { name = "type", value = condition.TypeTrigActSetting.ToString() };

                fields.Add(idField);
                fields.Add(typeField);
                // Conditions whose settings match neither known settings class keep group id 0 and
                // only carry "id" and "type".
                int conditionGroupId = 0;

                AutomaticPolicyConditionItem conditionItem = condition.Settings as AutomaticPolicyConditionItem;
                if (conditionItem != null)
                {
                    conditionGroupId = conditionItem.ConditionGroupId;
                    JsonFormResult comparatorField = new JsonFormResult() { name = ComparatorFieldName, value = ((int)conditionItem.Value).ToString() };
                    JsonFormResult valueField = new JsonFormResult() { name = ValueFieldName, value = conditionItem.ItemId.ToString() };

                    fields.Add(comparatorField);
                    fields.Add(valueField);
                }
                else
                {
                    AutomaticPolicyConditionInventory conditionInventory = condition.Settings as AutomaticPolicyConditionInventory;
                    if (conditionInventory != null)
                    {
                        conditionGroupId = conditionInventory.ConditionGroupId;
                        InventoryProperty conformityProperty = conditionInventory.conformityProperty;
                        // Type is stored as "propertyType;customNameType". For a stored "A.B;Disk"
                        // the field "propertyType" becomes "A.B|" plus the inventory localization,
                        // and the length-2 split restores "customNameType" as "Disk". A blank Type
                        // raises warn and yields just "|" plus the localization.
                        string[] propertyTypes = Array.Empty<string>();
                        if (string.IsNullOrWhiteSpace(conformityProperty.Type))
                        {
                            warn = true;
                        }
                        else
                        {
                            propertyTypes = conformityProperty.Type.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        JsonFormResult comparatorField = new JsonFormResult() { name = ComparatorFieldName, value = conformityProperty.Comparator };
                        JsonFormResult valueField = new JsonFormResult() { name = ValueFieldName, value = conformityProperty.Value };
                        JsonFormResult typeProperty = new JsonFormResult() { name = "propertyType", value = propertyTypes.FirstOrDefault() + "|" + conditionInventory.InventoryLocalization };
                        JsonFormResult inventoryType = new JsonFormResult() { name = "inventoryType", value = conditionInventory.InventoryType };
                        JsonFormResult valuePropertyType = new JsonFormResult() { name = "valuePropertyType", value = conformityProperty.PropertyType };
                        // The scope is emitted only when it differs from the Value scope;
                        // SaveConditionInRecipe falls back to Value when "applicationScope" is
                        // missing, so the omission round-trips.
                        if (conformityProperty.ValueType != ((int)ConformityValueType.Value).ToString())
                        {
                            JsonFormResult applicationScope = new JsonFormResult() { name = "applicationScope", value = conformityProperty.ValueType };
                            fields.Add(applicationScope);
                        }
                        if (propertyTypes.Length == 2)
                        {
                            JsonFormResult customNameTypeField = new JsonFormResult() { name = "customNameType", value = propertyTypes.Last() };
                            fields.Add(customNameTypeField);
                        }
                        if (conformityProperty.Property != null)
                        {
                            JsonFormResult customProperty = new JsonFormResult() { name = "customItemName", value = conformityProperty.Property };
                            fields.Add(customProperty);
                        }

                        JsonFormResult unitTypeField = new JsonFormResult() { name = "unitType", value = conformityProperty.UnitType };
                        fields.Add(comparatorField);
                        fields.Add(valueField);
                        fields.Add(typeProperty);
                        fields.Add(inventoryType);
                        fields.Add(valuePropertyType);
                        fields.Add(unitTypeField);

                    }
                }
                JsonFormResultListAndDescription dataResult = new JsonFormResultListAndDescription() { dataJson = fields, conditionGroupId = conditionGroupId };
                result.ListOfContents.Add(dataResult);
            }
            BuildDescriptionFromJsonRuleFormResultContent(result, context, user);
            return result;
        }

        /// <summary>
        /// Renders an inventory condition: property text, optional scope or item text, "is",
        /// comparator phrase, value and unit. Throws when the comparator or property type cannot be
        /// parsed or the value is empty; BuildDescriptionFromJsonRuleFormResultContent catches this
        /// and leaves the entry without a description.
        /// </summary>
        public static DescriptionBuilder DescriptionConditionInventory(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            // "propertyType" is split on '|' into type and localization parts; a missing field
            // gives an empty array, which GetPropertyDescription then receives.
            string[] propertyTypesString = dataJson.SingleOrDefault( x => x.name == "propertyType" )?.value?.Split( new[] { '|' } ) ?? Array.Empty<string>();
            ConformityPropertyType propertyType = GetEnum<ConformityPropertyType>(dataJson, "valuePropertyType");
            line.Parts.Add(new DescriptionBuilderPart() { Content = ConformityUtils.GetPropertyDescription(propertyTypesString, propertyType), Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " ", Class = "resultDetailsTitleProperty" });

            ConformityOperatorType comparator = GetEnum<ConformityOperatorType>(dataJson, ComparatorFieldName);
            string applicationScope = dataJson.SingleOrDefault(x => x.name == "applicationScope")?.value;

            // A non-empty scope is rendered as "any/each <item kind>" or, for One, as the picked
            // item's name, marked red when ConformityUtils reports the group as deleted. The Value
            // scope shows "each <item kind>" only for the Never comparator.
            if (!string.IsNullOrWhiteSpace(applicationScope))
            {
                ConformityValueType applicationScopeType;
                if (!Enum.TryParse(applicationScope, out applicationScopeType))
                {
                    throw new InvalidCastException("The application scope value is not a valid ConformityValueType value");
                }
                string inventoryType = dataJson.SingleOrDefault(x => x.name == "inventoryType")?.value;

                string preview = string.Empty;
                bool isGroupPropertyDeleted = false;
                switch (applicationScopeType)
                {
                    case ConformityValueType.Any:
                        preview = Localization.Instance["Common_Any_For"] + " " + Localization.Instance[inventoryType];
                        break;
                    case ConformityValueType.Each:
                        preview = Localization.Instance["Common_Each_For"] + " " + Localization.Instance[inventoryType];
                        break;
                    case ConformityValueType.One:
                        string propertyValue = dataJson.SingleOrDefault(x => x.name == "customItemName")?.value;
                        preview = ConformityUtils.GetConformityItemName(propertyType, propertyValue, context, out isGroupPropertyDeleted);
                        break;
                    case ConformityValueType.Value:
                        if (comparator == ConformityOperatorType.Never)
                        {
                            preview = Localization.Instance["Common_Each_For"] + " " + Localization.Instance[inventoryType];
                        }
                        break;

                }

                if (!string.IsNullOrWhiteSpace(preview))
                {
                    // Scope texts are lower-cased so they read as part of the sentence after the
                    // property text.
                    line.Parts.Add(new DescriptionBuilderPart() { Content = preview.ToLower(), Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " ", Class = ((isGroupPropertyDeleted) ? "red" : string.Empty) });
                }
            }
            else if (propertyType == ConformityPropertyType.StaticValueString)
            {
                string propertyValue = dataJson.SingleOrDefault(x => x.name == "customItemName")?.value;
                if (!string.IsNullOrWhiteSpace(propertyValue))
                {
                    string preview = Localization.Instance["Common_For"] + " " + propertyValue;
                    line.Parts.Add(new DescriptionBuilderPart() { Content = preview.ToLower(), Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " " });
                }
                else if (comparator == ConformityOperatorType.Never)
                {
                    string inventoryType = dataJson.SingleOrDefault(x => x.name == "inventoryType")?.value;
                    string preview = Localization.Instance["Common_Each_For"] + " " + Localization.Instance[inventoryType];
                    line.Parts.Add(new DescriptionBuilderPart() { Content = preview.ToLower(), Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " " });
                }

            }
            else if (propertyType == ConformityPropertyType.FullName)
            {
                string propertyValue = dataJson.SingleOrDefault(x => x.name == "customItemName")?.value;
                bool isGroupPropertyDeleted;
                string result;
                result = ConformityUtils.GetConformityItemName(propertyType, propertyValue, context, out isGroupPropertyDeleted);
                line.Parts.Add(new DescriptionBuilderPart() { Content = result, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " ", Class = ((isGroupPropertyDeleted) ? "red" : string.Empty) });
            }

            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Common_Is"], Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = " " });

            line.Parts.Add(new DescriptionBuilderPart() { Content = GetComparatorDescription(comparator), Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = " " });

            string value = dataJson.SingleOrDefault(x => x.name == ValueFieldName)?.value;
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException("The value is empty, ignore it");
            }

            // For monitoring templates the value goes before the last two parts ("is" and the
            // comparator) instead of at the end. E.g. with parts [property, is, comparator] the
            // count is 3, so the value lands at index 1: [property, value, is, comparator]; for
            // other types it is inserted at index 3, i.e. appended.
            int adjustPartPosition = (propertyType == ConformityPropertyType.MonitoringTemplate) ? 2 : 0;
            line.Parts.Insert(line.Parts.Count - adjustPartPosition, new DescriptionBuilderPart() { Content = value, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " ", Class = "resultDetailsTitleValue" });


            int unitTypeNumber;
            // A missing or non-numeric unit type, or -1, adds no unit; string and array units also
            // add none, while byte-based sizes, percent and MHz append their short unit after the
            // value.
            if (Int32.TryParse(dataJson.SingleOrDefault(x => x.name == "unitType")?.value, out unitTypeNumber))
            {
                string unitTypeName = string.Empty;
                if (unitTypeNumber != -1)
                {
                    switch ((ConformityUnitType)(unitTypeNumber))
                    {
                        case ConformityUnitType.ArrayString:
                            break;
                        case ConformityUnitType.ValueAsString:
                            break;
                        case ConformityUnitType.ValueAsByte:
                            unitTypeName = Localization.Instance["Common_Unit_Bytes"];
                            break;
                        case ConformityUnitType.ValueAsKB:
                            unitTypeName = Localization.Instance["Common_Unit_KB"];
                            break;
                        case ConformityUnitType.ValueAsMB:
                            unitTypeName = Localization.Instance["Common_Unit_MB"];
                            break;
                        case ConformityUnitType.ValueAsGB:
                            unitTypeName = Localization.Instance["Common_Unit_GB"];
                            break;
                        case ConformityUnitType.ValueAsTB:
                            unitTypeName = Localization.Instance["Common_Unit_TB"];
                            break;
                        case ConformityUnitType.ValueAsPourcent:
                            unitTypeName = "%";
                            break;
                        case ConformityUnitType.ValueAsMhz:
                            unitTypeName = Localization.Instance["Common_MegaHertz"];
                            break;
                        default:
                            break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(unitTypeName))
                {
                    line.Parts.Add(new DescriptionBuilderPart() { Content = unitTypeName, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " ", Class = "resultDetailsTitleValue" });
                }
            }

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Maps a conformity operator to a short phrase; NotEqual and Never share "different from",
        /// Between renders only "from" and BetweenEqual "between". Operators without a case return
        /// an empty string.
        /// </summary>
        public static string GetComparatorDescription(ConformityOperatorType operatorType)
        {
            string description = string.Empty;
            switch (operatorType)
            {
                case ConformityOperatorType.Less:
                    description = Localization.Instance["Common_Less"];
                    description += " " + Localization.Instance["Common_Than"];
                    break;

                case ConformityOperatorType.LessEqual:
                    description = Localization.Instance["Common_LessEqual"];
                    description += " " + Localization.Instance["Common_Than"];
                    break;
                case ConformityOperatorType.Greater:
                    description = Localization.Instance["Common_Greater"];
                    description += " " + Localization.Instance["Common_Than"];
                    break;
                case ConformityOperatorType.GreaterEqual:
                    description = Localization.Instance["Common_GreaterEqual"];
                    description += " " + Localization.Instance["Common_Than"];
                    break;
                case ConformityOperatorType.NotEqual:
                case ConformityOperatorType.Never:
                    description = Localization.Instance["Common_Different"];
                    description += " " + Localization.Instance["Common_From"];
                    break;
                case ConformityOperatorType.Like:
                    description = Localization.Instance["Common_Like"];
                    description += " " + Localization.Instance["Common_Than"];
                    break;
                case ConformityOperatorType.Between:
                    description = Localization.Instance["Common_From"];
                    break;
                case ConformityOperatorType.BetweenEqual:
                    description = Localization.Instance["Common_Between"];
                    break;
                case ConformityOperatorType.NoLike:
                    description = Localization.Instance["Common_NotLike"];
                    break;
                case ConformityOperatorType.PublishedRule:
                    description = Localization.Instance["Common_Published"];
                    break;
                case ConformityOperatorType.NotPublishedRule:
                    description = Localization.Instance["Common_NotPublished"];
                    break;
                case ConformityOperatorType.Normal:
                    description = Localization.Instance["Common_NotHavingIncident"];
                    break;
            }

            return description;
        }

        /// <summary>
        /// Options for inventory values: each entry of inventoryValuesList, localized, under an
        /// inventory optgroup. With addCustomEntry the "-1" custom option is appended under a
        /// separate group; the move-to-group level selects need it, the trigger page does not.
        /// </summary>
        private static List<SelectListWizardItem> LoadAgentChangedValueToWatch(bool addCustomEntry = false)
        {
            List<SelectListWizardItem> valueToWatch = new List<SelectListWizardItem>();
            foreach (string inventoryValue in inventoryValuesList)
            {
                string nameTagProperty = LocalizationManager.Instance[inventoryValue];
                SelectListWizardItem optGroup = new SelectListWizardItem() { Text = LocalizationManager.Instance["scenario_inventoryValue_optgroup"] };
                SelectListWizardItem valueToSelect = new SelectListWizardItem() { Text = nameTagProperty, Value = inventoryValue, OptGroup = optGroup };
                valueToWatch.Add(valueToSelect);
            }

            if (addCustomEntry)
            {
                SelectListWizardItem optGroup3 = new SelectListWizardItem() { Text = LocalizationManager.Instance["scenario_inventoryValue_other"] };
                SelectListWizardItem valueToSelect3 = new SelectListWizardItem() { Text = LocalizationManager.Instance["action_moveToGroup_radiobutton_level_select_custom"], Value = "-1", OptGroup = optGroup3 };
                valueToWatch.Add(valueToSelect3);
            }

            return valueToWatch;
        }


        /// <summary>
        /// The comparison options for inventory-change triggers, in this fixed order; the option
        /// value is the ExpressionCondition int, parsed back with GetInt in SaveTriggerInRecipe,
        /// and the text comes from GetExpression.
        /// </summary>
        private static IList<SelectListWizardItem> LoadConditionExpression()
        {

            return new List<SelectListWizardItem> { new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.Equal),
                Value = ((int)(ExpressionCondition.Equal)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.NotEqual),
                Value = ((int)(ExpressionCondition.NotEqual)).ToString()
            },

            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.Less),
                Value = ((int)(ExpressionCondition.Less)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.Match),
                Value = ((int)(ExpressionCondition.Match)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.StartWith),
                Value = ((int)(ExpressionCondition.StartWith)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.Contains),
                Value = ((int)(ExpressionCondition.Contains)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.EndWith),
                Value = ((int)(ExpressionCondition.EndWith)).ToString()
            },
            new SelectListWizardItem()
            {
                Text = GetExpression(ExpressionCondition.DoesNotContain),
                Value = ((int)(ExpressionCondition.DoesNotContain)).ToString()
            }
            };
        }

        /// <summary>
        /// Inventory-change trigger: the first page holds only the scope radio; choosing
        /// ValueChange opens a second page with the watched-value select, after which each option
        /// reveals the comparator select and an expected-value input.
        /// </summary>
        public static WizardPage WizardTriggerAgentChange()
        {
            WizardPage ret = new WizardPage("Automatic_Policy_Trigger_Inventory_Change_Scope_Title_Step");
            ret.Description = "Automatic_Policy_Trigger_Inventory_Change_Scope_Title";

            IList<IWizardComponent> list = new List<IWizardComponent>();
            WizardRadioButton scopeTrigger = new WizardRadioButton("Automatic_Policy_Trigger_Inventory_Change_Scope_RadioButton", "agentChangedScope");

            scopeTrigger.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Trigger_AgentChanged_Any"], Value = ((int)AgentWatchedGroupChoice.AnyChange).ToString() });
            scopeTrigger.SelectElements.Add(new SelectListWizardItem() { Text = Localization.Instance["Automatic_Policy_Trigger_AgentChanged_custom"], Value = ((int)AgentWatchedGroupChoice.ValueChange).ToString() });

            var valueToWatch = new WizardSelectField("Automatic_Policy_Trigger_AgentChanged_valueToWatch", "valueToWatch");
            valueToWatch.SelectElements = LoadAgentChangedValueToWatch();
            list.Add(scopeTrigger);
            ret.PageElements = list;
            ret.MessageTitle = "Automatic_Policy_Condition_Preview_Title";

            WizardPage pagevalueToWatch = new WizardPage("Automatic_Policy_Trigger_Inventory_Change_value_Title");
            pagevalueToWatch.Description = "Automatic_Policy_Trigger_Inventory_Change_value_Description";

            var comparatorField = new WizardSelectField("Automatic_Policy_Condition_inventory_comparator", ComparatorFieldName);
            comparatorField.SelectElements = LoadConditionExpression();
            // One comparator select instance is reused under every option, while each option gets
            // its own expected-value input whose autocomplete is keyed by that option's inventory
            // value.
            foreach (var valueChoice in valueToWatch.SelectElements)
            {
                var valueField = new WizardInputField("Automatic_Policy_Trigger_AgentChanged_valueExpected", "valueExpected");
                valueField.Autocomplete = new WizardInputAutocomplete()
                {
                    AutoCompletePropertyName = valueChoice.Value,
                    AutoCompleteUrl = "/AutomaticPolicies/GetPredefinedValues"
                };
                valueToWatch.NextElements.Add(new WizardELementCondition(comparatorField, valueChoice.Value));
                valueToWatch.NextElements.Add(new WizardELementCondition(valueField, valueChoice.Value));
            }
            pagevalueToWatch.PageElements.Add(valueToWatch);
            scopeTrigger.NextPages.Add(new WizardPageConditions(pagevalueToWatch, ((int)AgentWatchedGroupChoice.ValueChange).ToString()));
            return ret;
        }

        /// <summary>
        /// Renders a conformity condition as "&lt;title&gt; &lt;template&gt; is published and is/is
        /// not compliant."; the template description becomes the tooltip, and a missing template
        /// shows the not-found label with no tooltip.
        /// </summary>
        public static DescriptionBuilder DescriptionConditionConformity(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            ConditionValue comparatorOp = GetEnum<ConditionValue>(dataJson, ComparatorFieldName);

            int conformityRuleTemplateId = GetInt(dataJson, ValueFieldName);


            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Condition_Type_conformity_Description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " ", Class = "resultDetailsTitleProperty" });

            var daoConformity = context.Create<DaoConformity>();
            ConformityTemplatePoco conformityTemplatePoco = daoConformity.Get(conformityRuleTemplateId);

            string conformityName = (conformityTemplatePoco != null) ? conformityTemplatePoco.Name : Localization.Instance["condition_list_item_not_found"];
            line.Parts.Add(new DescriptionBuilderPart() { Content = conformityName, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Title = conformityTemplatePoco?.Description, Separator = " " });

            // This part always states that the template is published, whichever comparator was
            // chosen; its separator carries the localized "and" that joins it to the compliance
            // phrase.
            line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_Is"], Localization.Instance["Automatic_Policy_Condition_Type_monitoring_published"]), Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = string.Format(" {0} ", Localization.Instance["Common_And"]) });

            switch (comparatorOp)
            {
                case ConditionValue.CONFORMITY_COMPLIANT:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_Is"], Localization.Instance["Automatic_Policy_Condition_Type_conformity_compliant"]), Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = "." });

                    break;

                case ConditionValue.CONFORMITY_NOTCOMPLIANT:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = string.Format("{0} {1}", Localization.Instance["Common_IsNot"], Localization.Instance["Automatic_Policy_Condition_Type_conformity_compliant"]), Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = "." });
                    break;

            }

            description.Lines.Add(line);

            return description;
        }

        /// <summary>
        /// Enrollment triggers take no parameters, so the description is one fixed phrase.
        /// </summary>
        public static DescriptionBuilder DescriptionTriggerAgentEnrolled(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_TriggerDeviceEnrollment"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Hello (device start) triggers take no parameters, so the description is one fixed
        /// phrase.
        /// </summary>
        public static DescriptionBuilder DescriptionTriggerAgentHello(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_TriggerDeviceStart_description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });

            description.Lines.Add(line);

            return description;
        }

        /// <summary>
        /// Appends one condition per form entry to the recipe, all tagged with the given index as
        /// their condition group id. Role and scope checks throw LocalizedException, and a throw
        /// leaves the conditions already appended by this call in recipe.ConditionSetting.
        /// </summary>
        public static void SaveConditionInRecipe(RecipePoco recipe, List<JsonFormResultListAndDescription> dataJson, DaoContext context, int index, UserPoco user)
        {
            foreach (JsonFormResultListAndDescription data in dataJson)
            {
                var condition = new TrigActSettingsPoco();
                ConditionType conditionType = GetEnum<ConditionType>(data.dataJson, "type");
                switch (conditionType)
                {
                    case ConditionType.Conformity:
                    case ConditionType.MonitoringRule:
                        // Conformity and monitoring conditions share one shape: the template or
                        // rule id from "value" becomes both ItemId and TemplateId, and
                        // "comparator" holds the ConditionValue.
                        int templateId = GetInt(data.dataJson, ValueFieldName);
                        if (conditionType == ConditionType.Conformity)
                        {
                            if (!RoleUtils.CanSeeConformityTemplate(user) || !ScopeUtils.IsConformityTemplateInScope(templateId, user, context))
                            {
                                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                            }
                        }
                        if (conditionType == ConditionType.MonitoringRule)
                        {
                            var dao = context.Create<DaoMonitoringRule>();
                            if (!RoleUtils.CanSeeMonitoringRule(user) || !ScopeUtils.IsMonitoringRuleInUserScope(templateId, user, dao))
                            {
                                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                            }
                        }

                        var conditionSettings = new AutomaticPolicyConditionItem();
                        conditionSettings.ItemId = templateId;
                        conditionSettings.Type = conditionType;
                        conditionSettings.Value = GetEnum<ConditionValue>(data.dataJson, ComparatorFieldName);
                        conditionSettings.ConditionGroupId = index;

                        condition.Settings = conditionSettings;
                        condition.Type = TypeSetting.Condition;
                        condition.TypeTrigActSetting = (int)conditionType;
                        condition.TemplateId = templateId;
                        break;

                    case ConditionType.Inventory:
                        string propertyValue = data.dataJson.SingleOrDefault(x => x.name == ValueFieldName)?.value;
                        string propertyTypeName = data.dataJson.SingleOrDefault(x => x.name == "propertyType")?.value;
                        string propertyTypeNumber = data.dataJson.SingleOrDefault(x => x.name == "valuePropertyType")?.value;
                        string unitType = data.dataJson.SingleOrDefault(x => x.name == "unitType")?.value;
                        string comparator = data.dataJson.SingleOrDefault(x => x.name == ComparatorFieldName)?.value;
                        string property = data.dataJson.SingleOrDefault(x => x.name == "customItemName")?.value;
                        string scope = data.dataJson.SingleOrDefault(x => x.name == "applicationScope")?.value;
                        string custom = data.dataJson.SingleOrDefault(x => x.name == "customNameType")?.value;

                        // "propertyType" holds "Type|Localization": the first part becomes the
                        // stored type, extended with ";customNameType" when present, and the last
                        // part the localization. E.g. "A.B|Disk" with custom "Disk" stores Type
                        // "A.B;Disk" and localization "Disk", the shape EditionGetConditionsData
                        // splits again.
                        string[] propertyType = propertyTypeName.Split(new[] { '|' });
                        string valueProperty = propertyType.First();
                        int applicationScope;

                        // A missing or non-numeric scope falls back to the Value scope, matching
                        // the loader's omission of that scope.
                        if (!Int32.TryParse(scope, out applicationScope))
                        {
                            applicationScope = (int)ConformityValueType.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(custom))
                        {
                            valueProperty += ";" + custom;
                        }

                        InventoryProperty conformityProperty = new InventoryProperty { Comparator = comparator, PropertyType = propertyTypeNumber, UnitType = unitType, Value = propertyValue, Property = property, ValueType = applicationScope.ToString(), Type = valueProperty };
                        condition.Settings = new AutomaticPolicyConditionInventory
                        {
                            Type = conditionType,
                            conformityProperty = conformityProperty,
                            InventoryLocalization = propertyType.Last(),
                            InventoryType = data.dataJson.SingleOrDefault(x => x.name == "inventoryType")?.value,
                            ConditionGroupId = index
                        };

                        condition.Type = TypeSetting.Condition;
                        condition.TypeTrigActSetting = (int)conditionType;
                        // Inventory conditions refer to no template, so TemplateId is -1 and
                        // GetDegradedStateForRecipe does not check them.
                        condition.TemplateId = -1;

                        // Static-group and monitoring-template properties store an id in the
                        // value; when it parses, that group or rule must be in the user's scope
                        // (and rules also visible). Values that do not parse skip the check.
                        int groupId = -1;
                        if (conformityProperty.PropertyType == ((int)ConformityPropertyType.StaticGroup).ToString() &&
                            int.TryParse(conformityProperty.Value, out groupId) &&
                            !ScopeUtils.IsGroupInUserScope(groupId, user, context))
                        {
                            throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                        }

                        if (conformityProperty.PropertyType == ((int)ConformityPropertyType.MonitoringTemplate).ToString() &&
                            int.TryParse(conformityProperty.Value, out groupId))
                        {
                            var dao = context.Create<DaoMonitoringRule>();
                            if (!RoleUtils.CanSeeMonitoringRule(user) || !ScopeUtils.IsMonitoringRuleInUserScope(groupId, user, dao))
                            {
                                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                            }
                        }

                        break;
                }

                recipe.ConditionSetting.Add(condition);
            }
        }

        /// <summary>
        /// Appends one action per form entry, dispatching by "type" to the Configure* helpers.
        /// Entries whose type has no case leave Settings null and are skipped. The final check
        /// looks at the whole ActionsSetting list, so it throws only when the recipe ends up with
        /// no action at all.
        /// </summary>
        public static void SaveActionInRecipe(RecipePoco recipe, List<JsonFormResultListAndDescription> dataJson, DaoContext context, UserPoco user)
        {
            foreach (JsonFormResultListAndDescription data in dataJson)
            {
                TrigActSettingsPoco action = new TrigActSettingsPoco();
                ActionType actionType = GetEnum<ActionType>(data.dataJson, "type");
                switch (actionType)
                {
                    case ActionType.Notification:
                        ConfigureNotificationAction(action, data.dataJson);
                        break;
                    case ActionType.MoveInGroup:
                        ConfigureMoveGroupAction(action, data.dataJson, context, user);
                        break;
                    case ActionType.ExecuteTemplate:
                        ConfigurePlayTemplateAction(action, data.dataJson, context, user);
                        break;
                    case ActionType.DeployRule:
                        ConfigureDeployRuleAction(action, data.dataJson, context, user);
                        break;
                    case ActionType.RefreshInventory:
                        ConfigureRefreshInventoryAndConformityAction(action);
                        break;
                }

                if (action.Settings != null)
                {
                    recipe.ActionsSetting.Add(action);
                }
            }

            if (recipe.ActionsSetting.Count == 0)
            {
                throw new LocalizedException("Scenario_Form_Action_Validator");
            }
        }

        /// <summary>
        /// Copies every "value" entry as a mail group id string, keeping the multi-select's order;
        /// the notification type is the enum default.
        /// </summary>
        private static void ConfigureNotificationAction(TrigActSettingsPoco actionPoco, IList<JsonFormResult> dataJson)
        {
            var actionSettings = new SendNotificationAction();
            actionSettings.MailGroupsId = dataJson.Where(x => x.name == ValueFieldName).Select(x => x.value).ToArray();
            actionSettings.NotificationType = default(NotificationType);
            actionPoco.Settings = actionSettings;
            actionPoco.Type = TypeSetting.Action;
            actionPoco.TypeTrigActSetting = (int)ActionType.Notification;
        }

        /// <summary>
        /// A move action either targets an existing group or builds a custom group tree under the
        /// chosen group. The group id is parsed and scope-checked before the tree settings are
        /// read, because SetCustomGroupTreeSettings loads the parent group through action.GroupId.
        /// </summary>
        private static void ConfigureMoveGroupAction(TrigActSettingsPoco actionPoco, IList<JsonFormResult> dataJson, DaoContext context, UserPoco user)
        {
            AgentToManualGroupAction actionSettings = new AgentToManualGroupAction();
            var groupIdField = dataJson.SingleOrDefault(x => x.name == ValueFieldName);
            var moveChoice = dataJson.SingleOrDefault(x => x.name == MoveDeviceChoiceFieldName);
            // Existing-group mode needs a non-blank group id and a choice other than the custom
            // tree; everything else, including a blank group id, takes the custom-tree path.
            bool isExistingGroup = (!string.IsNullOrWhiteSpace(groupIdField.value) && moveChoice.value != ((int)MoveGroupChoice.MoveAgentCustomGroupTree).ToString());

            if (!string.IsNullOrWhiteSpace(groupIdField.value))
            {
                actionSettings.GroupId = GetMoveGroupIdInScope(groupIdField.value, context, user);
            }

            if (!isExistingGroup)
            {
                SetCustomGroupTreeSettings(actionSettings, dataJson, context);
            }

            actionPoco.Settings = actionSettings;
            actionPoco.Type = TypeSetting.Action;
            actionPoco.TypeTrigActSetting = (int)ActionType.MoveInGroup;
            actionPoco.TemplateId = actionSettings.GroupId;
        }

        /// <summary>
        /// A non-numeric id and an out-of-scope group both end in the same out-of-scope
        /// LocalizedException.
        /// </summary>
        private static int GetMoveGroupIdInScope(string value, DaoContext context, UserPoco user)
        {
            int moveGroupId;
            if (!int.TryParse(value, out moveGroupId) || !ScopeUtils.IsGroupInUserScope(moveGroupId, user, context))
            {
                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
            }

            return moveGroupId;
        }

        /// <summary>
        /// Reads the level count and one select/text pair per level into ActAgentToManualSettings,
        /// replacing any earlier settings. The new tree may not push the depth beyond 7: a parent
        /// at level 3 allows up to 4 levels, while 5 gives 8 and throws.
        /// </summary>
        private static void SetCustomGroupTreeSettings(AgentToManualGroupAction action, IList<JsonFormResult> dataJson, DaoContext context)
        {
            int nbOfGroups = GetInt(dataJson, MoveDeviceNbOfGroupsFieldName);
            GroupManual groupToMove = context.Create<DaoGroupManual>().Get(action.GroupId);

            if (groupToMove.GetStaticGroupLevel() + nbOfGroups > 7)
            {
                throw new LocalizedException("action_moveToGroup_Depth_Validator");
            }

            action.Settings = new List<ActAgentToManualSettings>();
            for (int i = 1; i <= nbOfGroups; i++)
            {
                // Missing level fields become null values rather than errors; the "-1" custom
                // marker from the select is stored as the expression unchanged.
                string selectedValue = dataJson.SingleOrDefault(x => x.name == SelectLevelFieldPrefix + i.ToString())?.value;
                string textValue = dataJson.SingleOrDefault(x => x.name == CustomLevelValueFieldPrefix + i.ToString())?.value;
                ActAgentToManualSettings level = new ActAgentToManualSettings();
                level.CustomGroupName = textValue;
                level.Expression = selectedValue;
                action.Settings.Add(level);
            }
        }

        /// <summary>
        /// The template id from "value" is checked for task-template visibility and scope before it
        /// is stored as both the action setting and the TemplateId.
        /// </summary>
        private static void ConfigurePlayTemplateAction(TrigActSettingsPoco actionPoco, IList<JsonFormResult> dataJson, DaoContext context, UserPoco user)
        {
            ExecuteTemplateAction actionPlayTemplate = new ExecuteTemplateAction();
            int taskTemplateId = GetInt(dataJson, ValueFieldName);

            if (!RoleUtils.CanSeeTaskTemplate(user) || !ScopeUtils.IsTaskTemplateInUserScope(taskTemplateId, user, context))
            {
                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
            }

            actionPlayTemplate.TemplateId = taskTemplateId;
            actionPoco.Settings = actionPlayTemplate;
            actionPoco.Type = TypeSetting.Action;
            actionPoco.TypeTrigActSetting = (int)ActionType.ExecuteTemplate;
            actionPoco.TemplateId = taskTemplateId;
        }

        /// <summary>
        /// Requires monitoring-rule visibility and the rule in scope; the comparator ConditionValue
        /// chooses whether the rule is added or removed.
        /// </summary>
        private static void ConfigureDeployRuleAction(TrigActSettingsPoco actionPoco, IList<JsonFormResult> dataJson, DaoContext context, UserPoco user)
        {
            int monitoringRuleId = GetInt(dataJson, ValueFieldName);
            DeployRuleAction deployRuleAction = new DeployRuleAction();

            var dao = context.Create<DaoMonitoringRule>();
            if (!RoleUtils.CanSeeMonitoringRule(user) || !ScopeUtils.IsMonitoringRuleInUserScope(monitoringRuleId, user, dao))
            {
                throw new LocalizedException("Scenario_Form_Trigger_Scope_Validator");
            }

            deployRuleAction.Comparator = GetEnum<ConditionValue>(dataJson, ComparatorFieldName);
            deployRuleAction.RuleId = monitoringRuleId;
            actionPoco.Settings = deployRuleAction;
            actionPoco.Type = TypeSetting.Action;
            actionPoco.TypeTrigActSetting = (int)ActionType.DeployRule;
            actionPoco.TemplateId = monitoringRuleId;
        }

        /// <summary>
        /// Refresh-inventory actions carry no parameters, only their type markers.
        /// </summary>
        private static void ConfigureRefreshInventoryAndConformityAction(TrigActSettingsPoco actionPoco)
        {
            actionPoco.Settings = new RefreshInventoryAction();
            actionPoco.Type = TypeSetting.Action;
            actionPoco.TypeTrigActSetting = (int)ActionType.RefreshInventory;
        }

        /// <summary>
        /// Replaces the recipe's trigger with the one described by the form. Each entry builds a
        /// new trigger; with several entries the last recognized one wins, and an entry of unknown
        /// type keeps the previous trigger. Returns true for enrollment triggers and for group
        /// triggers watching one specific group.
        /// </summary>
        public static bool SaveTriggerInRecipe(RecipePoco recipe, List<JsonFormResultListAndDescription> dataJson, DaoContext context, UserPoco user)
        {
            bool isTriggeredAgentInGroup = false;
            TrigActSettingsPoco action = recipe.TriggerSetting;

            foreach (JsonFormResultListAndDescription data in dataJson)
            {
                TriggerType triggerType = GetEnum<TriggerType>(data.dataJson, "type");
                switch (triggerType)
                {
                    case TriggerType.AgentEnrolled:
                        // The flag is set before the rights check, but when the check fails the
                        // exception means the value is never returned.
                        isTriggeredAgentInGroup = true;
                        if (!RoleUtils.CanEnrollDevices(user))
                        {
                            throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                        }
                        action = new TrigActSettingsPoco();
                        action.Settings = new AgentEnrolledTrigger();
                        action.Type = TypeSetting.Trigger;
                        action.TypeTrigActSetting = (int)TriggerType.AgentEnrolled;
                        break;
                    case TriggerType.AgentHello:
                        action = new TrigActSettingsPoco();
                        action.Settings = new AgentHelloTrigger();
                        action.Type = TypeSetting.Trigger;
                        action.TypeTrigActSetting = (int)TriggerType.AgentHello;
                        break;
                    case TriggerType.AgentInGroup:
                        action = new TrigActSettingsPoco();
                        AgentInGroupTrigger agentTrigger = new AgentInGroupTrigger();
                        action.Type = TypeSetting.Trigger;
                        action.TypeTrigActSetting = (int)TriggerType.AgentInGroup;
                        // A missing group choice counts as "any group". Only "one group" with a
                        // numeric "value" fills the watched group, loads it, disables sub-groups
                        // and copies the id into TemplateId; otherwise the trigger watches any
                        // group and TemplateId keeps its default.
                        string groupChoice = data.dataJson.SingleOrDefault(x => x.name == "agentInGroupChoice")?.value;
                        string groupIdstring = String.IsNullOrWhiteSpace(groupChoice) ? ((int)GroupWatchedChoice.GroupWatchedAny).ToString() : groupChoice;
                        string groupIdValue = data.dataJson.SingleOrDefault(x => x.name == ValueFieldName)?.value;
                        int groupId;
                        if (groupIdstring == ((int)GroupWatchedChoice.GroupWatchedOne).ToString() && groupIdValue != null && int.TryParse(groupIdValue, out groupId))
                        {
                            agentTrigger.GroupWatchedId = groupId;

                            DaoGroupManual daoManagedGroup = context.Create<DaoGroupManual>();
                            agentTrigger.GroupWatched = daoManagedGroup.Get(groupId);
                            agentTrigger.WithSubGroup = false;
                            isTriggeredAgentInGroup = true;
                            action.TemplateId = groupId;
                        }

                        action.Settings = agentTrigger;
                        break;

                    case TriggerType.AgentChanged:
                        action = new TrigActSettingsPoco();
                        AgentChangedTrigger agentChangedTrigger = new AgentChangedTrigger();
                        action.Settings = agentChangedTrigger;
                        // A missing scope counts as AnyChange; only ValueChange reads the watched
                        // value, expected value and comparator, and the comparator must be a valid
                        // int or GetInt throws.
                        string anyValue = data.dataJson.SingleOrDefault(x => x.name == "agentChangedScope")?.value;
                        string chosenId = (String.IsNullOrWhiteSpace(anyValue)) ? ((int)AgentWatchedGroupChoice.AnyChange).ToString() : anyValue;
                        agentChangedTrigger.AnyValue = (chosenId == ((int)AgentWatchedGroupChoice.AnyChange).ToString());
                        if (!agentChangedTrigger.AnyValue)
                        {
                            string valueToWatch = data.dataJson.SingleOrDefault(x => x.name == "valueToWatch")?.value;
                            string valueExpected = data.dataJson.SingleOrDefault(x => x.name == "valueExpected")?.value;
                            agentChangedTrigger.ValueExpected = valueExpected;
                            agentChangedTrigger.ValueToWatch = valueToWatch;
                            agentChangedTrigger.Condition = (ExpressionCondition)GetInt(data.dataJson, ComparatorFieldName);
                        }
                        action.Type = TypeSetting.Trigger;
                        action.TypeTrigActSetting = (int)TriggerType.AgentChanged;
                        break;
                }
            }

            recipe.TriggerSetting = action;
            // A trigger without settings, as when the form list was empty and the recipe had no
            // trigger yet, is rejected with the trigger validation message.
            if (recipe.TriggerSetting == null || recipe.TriggerSetting.Settings == null)
            {
                throw new LocalizedException("Scenario_Form_Trigger_Validator");
            }
            return isTriggeredAgentInGroup;
        }


        /// <summary>
        /// "Any group", or a missing or non-numeric choice, shows the generic group text; "one
        /// group" shows the lead text plus the group name, which is null when the group no longer
        /// exists.
        /// </summary>
        public static DescriptionBuilder DescriptionTriggerAgentInGroup(IList<JsonFormResult> dataJson, DaoContext context, UserPoco user)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            int triggerAgentInGroupChoice;

            if (!int.TryParse(dataJson.SingleOrDefault(x => x.name == "agentInGroupChoice")?.value, out triggerAgentInGroupChoice) || triggerAgentInGroupChoice == ((int)GroupWatchedChoice.GroupWatchedAny))
            {
                line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_TriggerDeviceAgentInGroup"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
            }
            else
            {
                int trigerGroupId = GetInt(dataJson, ValueFieldName);
                DaoGroupManual daoGroup = context.Create<DaoGroupManual>();
                GroupManual groupManual = daoGroup.Get(trigerGroupId);

                line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Trigger_Agent_In_Group_OneGroup_Description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = groupManual?.Name, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = string.Empty });
            }

            description.Lines.Add(line);
            return description;
        }


        /// <summary>
        /// A missing scope is treated as AnyChange. For ValueChange the lead part's separator
        /// carries the "value" wording, so the sentence flows into the watched value, "changed"
        /// text, comparison phrase and expected value without extra parts.
        /// </summary>
        public static DescriptionBuilder DescriptionTriggerAgentChanged(IList<JsonFormResult> dataJson, DaoContext context)
        {
            int triggerInventoryChoice;

            if (!int.TryParse(dataJson.SingleOrDefault(x => x.name == "agentChangedScope")?.value, out triggerInventoryChoice))
            {
                triggerInventoryChoice = (int)AgentWatchedGroupChoice.AnyChange;
            }
            bool isValueChangeTrigger = triggerInventoryChoice == (int)AgentWatchedGroupChoice.ValueChange;


            DescriptionBuilder description = new DescriptionBuilder();

            DescriptionLine line = new DescriptionLine();
            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_TriggerDeviceInventory_description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = (isValueChangeTrigger) ? " " + Localization.Instance["Automatic_Policy_TriggerDeviceInventory_value_description"] + " " : " " });

            if (isValueChangeTrigger)
            {
                string valueToWatch = dataJson.SingleOrDefault(x => x.name == "valueToWatch")?.value;
                string valueExpected = dataJson.SingleOrDefault(x => x.name == "valueExpected")?.value;
                int valueCondition = GetInt(dataJson, ComparatorFieldName);

                line.Parts.Add(new DescriptionBuilderPart() { Content = LocalizationManager.Instance[valueToWatch], Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = LocalizationManager.Instance["Automatic_Policy_TriggerDeviceInventory_valueChanged_description"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = GetExpression((ExpressionCondition)valueCondition), Style = AutomaticPolicyControllerUtils.stringStyle.italic, Separator = " " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = valueExpected, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = string.Empty });
            }

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Renders "&lt;notification&gt; : &lt;preview&gt; : name, name". Each "value" is a 1-based
        /// index into GetNotificationsGroups, so "2" shows the second configured group name;
        /// int.Parse here needs numeric values.
        /// </summary>
        public static DescriptionBuilder DescriptionActionSendNotification(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();
            IEnumerable<JsonFormResult> groupsId = dataJson.Where(x => x.name == ValueFieldName);

            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_Notification"], Style = stringStyle.none, Separator = " : " });
            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_Notification_Preview"], Style = stringStyle.none, Separator = " : " });

            var listOfGroupsName = GetNotificationsGroups();

            foreach (JsonFormResult groupId in groupsId)
            {
                var currentGroupId = int.Parse(groupId.value);
                line.Parts.Add(new DescriptionBuilderPart() { Content = listOfGroupsName.ElementAt(currentGroupId - 1), Style = stringStyle.bold, Separator = ", " });

            }
            // Clears the trailing ", " of the last group name; with no groups selected it clears
            // the preview part's " : " instead.
            line.Parts.Last().Separator = string.Empty;

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Loads the task template by id and shows its name in bold with the template description
        /// as tooltip, between two fixed phrases.
        /// </summary>
        public static DescriptionBuilder DescriptionActionPlayTemplate(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();

            int taskId = GetInt(dataJson, ValueFieldName);
            TemplatePoco template = context.Create<DaoTemplate>().Get(taskId);
            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_playTemplate_Preview"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
            line.Parts.Add(new DescriptionBuilderPart() { Content = template.Name, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " ", Title = template.Description });
            line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_playTemplate_Preview_End"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Custom-tree moves render several lines: a heading, the parent group, then one line per
        /// described level. Existing-group moves render a single "move to group: name" line. The
        /// root group shows the "all groups" label in both cases.
        /// </summary>
        public static DescriptionBuilder DescriptionActionMoveInGroup(IList<JsonFormResult> dataJson, DaoContext context, UserPoco user)
        {
            DaoGroupManual dao = context.Create<DaoGroupManual>();
            DescriptionBuilder description = new DescriptionBuilder();

            JsonFormResult choiceGroup = dataJson.SingleOrDefault(x => x.name == MoveDeviceChoiceFieldName);
            int groupId = GetInt(dataJson, ValueFieldName);

            if (choiceGroup != null && choiceGroup.value == ((int)MoveGroupChoice.MoveAgentCustomGroupTree).ToString())
            {
                int nbOfGroups = GetInt(dataJson, MoveDeviceNbOfGroupsFieldName);
                DescriptionLine line = new DescriptionLine();

                line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["action_moveToGroup_customgroupTree"], Style = stringStyle.bold, Separator = string.Empty });
                description.Lines.Add(line);

                DescriptionLine line2 = new DescriptionLine();
                line2.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["action_moveToGroup_select_newGroup"], Style = stringStyle.none, Separator = " : " });
                string groupName = dao.Get(groupId)?.Name;
                groupName = groupName == GroupManual.ROOT_GROUP ? Localization.Instance["GroupsController_all_groups"] : groupName;
                line2.Parts.Add(new DescriptionBuilderPart() { Content = groupName, Style = stringStyle.bold, Separator = " " });
                description.Lines.Add(line2);

                AddCustomGroupLevelDescriptions(description, dataJson, nbOfGroups);
            }
            else
            {
                DescriptionLine line = new DescriptionLine();
                string groupName = dao.Get(groupId)?.Name;
                groupName = groupName == GroupManual.ROOT_GROUP ? Localization.Instance["GroupsController_all_groups"] : groupName;
                line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_MoveToGroup"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " : " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = groupName, Style = stringStyle.bold, Separator = string.Empty });
                description.Lines.Add(line);
            }

            return description;
        }

        /// <summary>
        /// Builds one line per level from 1 to nbOfLevels. A preset selection is localized; the
        /// "-1" custom choice shows the typed name, and a level whose custom name is empty gets no
        /// line at all, so numbering labels can skip.
        /// </summary>
        private static void AddCustomGroupLevelDescriptions(DescriptionBuilder builder, IList<JsonFormResult> dataJson, int nbOfLevels)
        {
            for (int i = 1; i <= nbOfLevels; i++)
            {
                string selectedValue = dataJson.SingleOrDefault(x => x.name == SelectLevelFieldPrefix + i.ToString())?.value;
                string textValue;

                if (selectedValue != "-1")
                {
                    textValue = LocalizationManager.Instance[selectedValue];
                }
                else
                {
                    textValue = dataJson.SingleOrDefault(x => x.name == CustomLevelValueFieldPrefix + i.ToString())?.value;

                    if (string.IsNullOrEmpty(textValue))
                    {
                        continue;
                    }
                }

                DescriptionLine line = new DescriptionLine();
                line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["action_moveToGroup_description_lvl" + i.ToString()], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " : " });
                line.Parts.Add(new DescriptionBuilderPart() { Content = textValue, Style = stringStyle.bold, Separator = string.Empty });

                builder.Lines.Add(line);
            }
        }

        /// <summary>
        /// Both switches depend on the same comparator: RULE_ADD and RULE_REMOVED share the styled
        /// lead text and the deploy ending, RULE_REMOVE and RULE_ADDED the plain lead and the
        /// removal ending. Any other value renders only the rule name.
        /// </summary>
        public static DescriptionBuilder DescriptionActionDeployRule(IList<JsonFormResult> dataJson, DaoContext context)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            DescriptionLine line = new DescriptionLine();
            int id = GetInt(dataJson, ValueFieldName);
            var addOrDeployRule = GetEnum<ConditionValue>(dataJson, ComparatorFieldName);
            var dao = context.Create<DaoMonitoringRule>();
            MonitoringRulePoco rulePoco = dao.Get(id);
            string ruleName = (rulePoco != null) ? rulePoco.Name : Localization.Instance["condition_list_item_not_found"];
            switch (addOrDeployRule)
            {
                case ConditionValue.RULE_ADD:
                case ConditionValue.RULE_REMOVED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_DeployRule_Preview"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " ", Class = "resultDetailsTitleProperty" });
                    break;
                case ConditionValue.RULE_REMOVE:
                case ConditionValue.RULE_ADDED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_DeployRule_Preview"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
                    break;
            }


            line.Parts.Add(new DescriptionBuilderPart() { Content = ruleName, Style = AutomaticPolicyControllerUtils.stringStyle.bold, Separator = " " });

            switch (addOrDeployRule)
            {
                case ConditionValue.RULE_ADD:
                case ConditionValue.RULE_REMOVED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_DeployRule_Preview_End"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
                    break;
                case ConditionValue.RULE_REMOVE:
                case ConditionValue.RULE_ADDED:
                    line.Parts.Add(new DescriptionBuilderPart() { Content = Localization.Instance["Automatic_Policy_Action_RemoveRule_Preview_End"], Style = AutomaticPolicyControllerUtils.stringStyle.none, Separator = " " });
                    break;
            }

            description.Lines.Add(line);
            return description;
        }

        /// <summary>
        /// Fills the description of every entry in a loaded section, dispatching on the section
        /// name ("conditions", "actions", "trigger") and the entry's "type". Each entry is handled
        /// in its own try block, so an exception in one description is logged and leaves that
        /// entry's description unchanged while the remaining entries are still processed.
        /// </summary>
        public static void BuildDescriptionFromJsonRuleFormResultContent(JsonRuleFormResultContent formResultContent, DaoContext context, UserPoco user)
        {
            DescriptionBuilder description = new DescriptionBuilder();
            foreach (JsonFormResultListAndDescription data in formResultContent.ListOfContents)
            {
                try
                {
                    int typeValue = GetInt(data.dataJson, "type");
                    switch (formResultContent.name)
                    {
                        case "conditions":
                            switch ((ConditionType)typeValue)
                            {
                                case ConditionType.Conformity:
                                    description = DescriptionConditionConformity(data.dataJson, context);
                                    break;
                                case ConditionType.Inventory:
                                    description = DescriptionConditionInventory(data.dataJson, context);
                                    break;
                                case ConditionType.MonitoringRule:
                                    description = DescriptionConditionMonitoringRule(data.dataJson, context);
                                    break;
                            }
                            break;
                        case "actions":
                            switch ((ActionType)typeValue)
                            {
                                case ActionType.Notification:
                                    description = DescriptionActionSendNotification(data.dataJson, context);
                                    break;
                                case ActionType.MoveInGroup:
                                    description = DescriptionActionMoveInGroup(data.dataJson, context, user);
                                    break;
                                case ActionType.ExecuteTemplate:
                                    description = DescriptionActionPlayTemplate(data.dataJson, context);
                                    break;
                                case ActionType.DeployRule:
                                    description = DescriptionActionDeployRule(data.dataJson, context);
                                    break;
                                case ActionType.RefreshInventory:
                                    description = DescriptionActionRefreshInventory(data.dataJson, context);
                                    break;

                            }
                            break;
                        case "trigger":
                            switch ((TriggerType)typeValue)
                            {
                                case TriggerType.AgentEnrolled:
                                    description = DescriptionTriggerAgentEnrolled(data.dataJson, context);
                                    break;
                                case TriggerType.AgentHello:
                                    description = DescriptionTriggerAgentHello(data.dataJson, context);
                                    break;
                                case TriggerType.AgentInGroup:
                                    description = DescriptionTriggerAgentInGroup(data.dataJson, context, user);
                                    break;

                                case TriggerType.AgentChanged:
                                    description = DescriptionTriggerAgentChanged(data.dataJson, context);
                                    break;
                            }
                            break;
                    }
                    data.description = description;
                }
                catch (Exception e)
                {
                    Logger.GetLogger().Error(e);
                }
            }
        }

        /// <summary>
        /// Returns the five mail group display names in fixed order;
        /// DescriptionActionSendNotification indexes into this list with the 1-based group id minus
        /// one. A group with no configured name falls back to its localized default through the
        /// callback.
        /// </summary>
        public static List<string> GetNotificationsGroups()
        {
            List<string> groups = new List<string>();

            string mailGroup1Value;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name, out mailGroup1Value, (mail) => mail ?? LocalizationManager.Instance["Mail_Grouping_Group1"]);

            string mailGroup2Value;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name, out mailGroup2Value, (mail) => mail ?? LocalizationManager.Instance["Mail_Grouping_Group2"]);

            string mailGroup3Value;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name, out mailGroup3Value, (mail) => mail ?? LocalizationManager.Instance["Mail_Grouping_Group3"]);

            string mailGroup4Value;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name, out mailGroup4Value, (mail) => mail ?? LocalizationManager.Instance["Mail_Grouping_Group4"]);

            string mailGroup5Value;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name, out mailGroup5Value, (mail) => mail ?? LocalizationManager.Instance["Mail_Grouping_Group5"]);

            groups.Add(mailGroup1Value);
            groups.Add(mailGroup2Value);
            groups.Add(mailGroup3Value);
            groups.Add(mailGroup4Value);
            groups.Add(mailGroup5Value);

            return groups;
        }

        /// <summary>
        /// The inventory values a trigger can watch or a group level can use; each string is both
        /// the stored value and its localization key. A new list is built on every read, and the
        /// order here is the order of the options.
        /// </summary>
        public static IList<string> inventoryValuesList
        {
            get
            {
                return new List<string>() {
                "Inventory.Bios.Model",
                "NetworkAddress",
                "Dhcp",
                "DeviceAgentVersion",
                "WriteFilterState",
                "WriteFilterType",
                "Inventory.Computer.Manufacturer",
                "Inventory.Computer.Model",
                "Inventory.OperatingSystem.BuildNumber",
                "Inventory.OperatingSystem.OsName",
                "Tag1",
                "Tag2",
                "Tag3",
                "Tag4",
                "Tag5",
                "TagAuto1",
                "TagAuto2",
                "TagAuto3",
                "TagAuto4",
                "TagAuto5"
            };
            }
        }



        #endregion
    }
}
