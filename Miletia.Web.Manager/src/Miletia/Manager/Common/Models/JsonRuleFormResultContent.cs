using System.Collections.Generic;

namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// Rule form content result
    /// </summary>
    public class JsonRuleFormResultContent
    {
        /// <summary>
        /// The name of the collection
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Collection of fields
        /// </summary>
        public List<JsonFormResultListAndDescription> ListOfContents { get; set; }

        /// <summary>
        /// Create the form results for the rule
        /// </summary>
        public JsonRuleFormResultContent()
        {
            // Always non-null after construction, so an empty form is an empty list rather than
            // null.
            this.ListOfContents = new List<JsonFormResultListAndDescription>();
        }
    }
}
