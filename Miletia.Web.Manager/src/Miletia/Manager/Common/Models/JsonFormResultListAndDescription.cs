using static Miletia.Web.Manager.ControllersUtils.AutomaticPolicyControllerUtils;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// Represent a collection of form fields with its description
    /// </summary>
    public class JsonFormResultListAndDescription
    {
        /// <summary>
        /// Description part
        /// </summary>
        public DescriptionBuilder description { get; set; }

        /// <summary>
        /// Json form result is a collection of elements
        /// </summary>
        public List<JsonFormResult> dataJson { get; set; }

        /// <summary>
        /// Id for element choose
        /// </summary>
        public int conditionGroupId { get; set; }
    }
}
