using System;

namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Model for the EWF write filter. The constructor fixes the type tag to "EWF" and starts with
    /// a RAM overlay, so an instance with no explicit settings still names its filter.
    /// </summary>
    [Serializable]
    public class WriteFilterEWFModel : Common.WriteFilterModel
    {
        /// <summary>
        /// Value written into the inherited Type; readers of Type compare against this string.
        /// </summary>
        public const string EWF = "EWF";

        public WriteFilterEWFModel()
        {
            Type = EWF;
            // Default overlay is RAM unless the sender overrides it.
            EwfType = EwfType.EWF_RAM;
        }

        /// <summary>
        /// Gets or sets the type of the ewf.
        /// </summary>
        /// <value>
        /// The type of the ewf.
        /// </value>
        public EwfType EwfType { get; set; }

        /// <summary>
        /// Gets or sets the action extended.
        /// </summary>
        /// <value>
        /// The action extended.
        /// </value>
        public WriteFilterEWFActions ActionExtended { get; set; }

        /// <summary>
        /// Gets or sets the boot command.
        /// </summary>
        /// <value>
        /// The boot command.
        /// </value>
        public string BootCommand { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [other writefilter activated].
        /// </summary>
        /// <value>
        /// <c>true</c> if [other writefilter activated]; otherwise, <c>false</c>.
        /// </value>
        public bool OtherWFActivated { get; set; }
    }
}
