using System.Collections.Generic;

namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// Represent a rule form
    /// </summary>
    public class JsonRuleFormResult
    {
        /// <summary>
        /// Is rule a run once type
        /// </summary>
        public bool RunOnce { get; set; }

        /// <summary>
        /// Rule enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Rule Identifier
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Rule name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Rule description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Collection of data from FormData
        /// </summary>
        public IList<JsonRuleFormResultContent> DataJson { get; set; }
    }
}
