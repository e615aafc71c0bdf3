using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// A translation entry looked up by Culture and ItemKey.
    /// </summary>
    [DataContract(Name = "localization")]
    public class LocalizationPoco : Entity
    {
        #region members

        /// <summary>
        /// Future support of language
        /// </summary>
        public virtual String Culture { get; set; }

        /// <summary>
        /// Key of the translate item
        /// </summary>
        public virtual String ItemKey { get; set; }

        /// <summary>
        /// Value of the translate item
        /// </summary>
        public virtual String ItemValue { get; set; }

        #endregion
    }
}
