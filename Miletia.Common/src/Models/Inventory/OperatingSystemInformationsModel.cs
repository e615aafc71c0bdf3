using System;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Operating system inventory entry, with host name, OS name, build, product id and bitness.
    /// The version fields are all strings, so numeric comparisons need parsing.
    /// </summary>
    [Serializable]
    public class OperatingSystemInformationsModel : IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the os and sp.
        /// </summary>
        /// <value>
        /// The os and sp.
        /// </value>
        public string OsAndSp { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is x64.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is x64; otherwise, <c>false</c>.
        /// </value>
        public bool Is64Bits { get; set; }

        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        /// <value>
        /// The product identifier.
        /// </value>
        public string ProductId { get; set; }

        /// <summary>
        /// Gets or sets the name of the os.
        /// </summary>
        /// <value>
        /// The name of the os.
        /// </value>
        public string OsName { get; set; }

        /// <summary>
        /// Gets or sets the build number.
        /// </summary>
        /// <value>
        /// The build number.
        /// </value>
        public string BuildNumber { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Feature update version is kept as text, separate from BuildNumber.
        /// </summary>
        public string FeatureUpdateVersion { get; set; }
    }
}
