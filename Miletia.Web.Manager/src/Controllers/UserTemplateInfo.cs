namespace Miletia.Web.Manager.Controllers
{
    using System;
    using static Miletia.Common.OemConfiguration;
    using Miletia.Controllers.Web.Common;
    using Miletia.Manager.Common.Domain.Tasks;
    using Miletia.Manager.Dispatcher;

    /// <summary>
    /// Model data for template information
    /// </summary>
    public class UserTemplateInfo
    {
        /// <summary>
        /// Gets or sets the template id.
        /// </summary>
        /// <value>The template id.</value>
        public int TemplateId { get; set; }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        /// <value>The Name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        /// <value>The category.</value>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the commands.
        /// </summary>
        /// <value>The commands.</value>
        public int Commands { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is favorite.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is favorite; otherwise, <c>false</c>.
        /// </value>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the date created.
        /// </summary>
        /// <value>The date created.</value>
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the last publication date.
        /// </summary>
        /// <value>The last publication date.</value>
        public DateTime LastPublicationDate { get; set; }

        /// <summary>
        /// Gets or sets the last publisher text.
        /// </summary>
        /// <value>The last publisher text.</value>
        public string LastPublisherText { get; set; }

        /// <summary>
        /// Gets or sets the last publisher id.
        /// </summary>
        /// <value>The last publisher id.</value>
        public int LastPublisherId { get; set; }

        /// <summary>
        /// Gets or sets the last publisher type.
        /// </summary>
        /// <value>The last publisher type.</value>
        public PublisherType LastPublisherType { get; set; }

        /// <summary>
        /// Gets or sets the total publications.
        /// </summary>
        /// <value>The total publications.</value>
        public long TotalPublications { get; set; }

        /// <summary>
        /// Gets or sets the processing.
        /// </summary>
        /// <value>The processing.</value>
        public long Processing { get; set; }

        /// <summary>
        /// Gets or sets the failed ratio.
        /// </summary>
        /// <value>The failed ratio.</value>
        public int FailedRatio { get; set; }

        /// <summary>
        /// Gets or sets the groups granted.
        /// </summary>
        /// <value>The groups granted.</value>
        public string groupsGranted { get; set; }

        /// <summary>
        /// Gets or sets the privileges.
        /// </summary>
        /// <value>The privileges.</value>
        public int privileges { get; set; }
    }
}
