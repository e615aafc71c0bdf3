using System.Collections.Generic;

namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// Information for the components that create the tree Rule Edition set in the combo conditions and selectors in the left menu
    /// </summary>
    public class ListOfItemsForRuleEditionModel
    {
        /// <summary>
        /// List of trigger form for an Action, Trigger or Condition
        /// Initialize with null when first entering
        /// 
        /// When item is added we add 
        /// Example JsonRuleFormResult type triggers:
        /// ItemsList = {
        ///                ListOfContents = {
        ///                                     FileInformationType = {...},
        ///                                     triggerConsoleType = {...},
        ///                                 }
        ///             }
        /// </summary>
        public JsonRuleFormResultContent ItemsList { get; set; }

        /// <summary>
        /// Url of trigger model for use when add a trigger
        /// It depends on whether actions, conditions or triggers
        /// It's an AutomaticPolicy controller Action name example: AutomaticPolcy/BuilderAddTrigger
        /// </summary>
        public string ItemsListAddItemUrl { get; set; }

        /// <summary>
        /// Group button localization
        /// </summary>
        public string GroupButtonLocalization { get; internal set; }

        /// <summary>
        /// Button localization
        /// </summary>
        public string ButtonLocalization { get; set; }

        /// <summary>
        /// Title localization
        /// </summary>
        public string TitleLocalization { get; set; }

        /// <summary>
        /// List of localizable title
        /// </summary>
        public string TitleListLocalization { get; set; }

        /// <summary>
        /// Description localization
        /// </summary>
        public string DescriptionLocalization { get; set; }

        /// <summary>
        /// List of description
        /// </summary>
        public List<string> DescriptionExtraInfos { get; set; }

        /// <summary>
        /// Html id on which to insert triggers list
        /// </summary>
        public string ItemListTHtmlId { get; set; }

        /// <summary>
        /// Is the structure in a group menu
        /// </summary>
        public bool OrInsideGroup { get; internal set; }

        /// <summary>
        /// Construct a list of items for rule edition
        /// </summary>
        /// <param name="url">action url</param>
        /// <param name="htmlId">htmlid</param>
        public ListOfItemsForRuleEditionModel(string url, string htmlId)
        {
            // The add-item url and the target html id are fixed per list; each of triggers,
            // actions and conditions gets its own instance.
            this.ItemsListAddItemUrl = url;
            this.ItemListTHtmlId = htmlId;

            // ItemsList starts as an empty content object, not null, so views can enumerate
            // ListOfContents straight away.
            this.ItemsList = new JsonRuleFormResultContent();

            // Starts empty so extra description lines can be appended without a null check.
            this.DescriptionExtraInfos = new List<string>();
        }
    }
}
