using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Exclusion paths split by when they apply, the running session or the next one.
    /// </summary>
    [Serializable]
    public class WriteFilterExclusions
    {
        /// <summary>
        /// Gets or sets the current session.
        /// </summary>
        /// <value>
        /// The current session.
        /// </value>
        public List<string> CurrentSession { get; set; }

        /// <summary>
        /// Gets or sets the next session.
        /// </summary>
        /// <value>
        /// The next session.
        /// </value>
        public List<string> NextSession { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add or enumerate without a null
        /// check.
        /// </summary>
        public WriteFilterExclusions()
        {
            CurrentSession = new List<string>();
            NextSession = new List<string>();
        }
    }
}
