namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Json format for AutoCompletion search
    /// </summary>
    public class GroupAutoJson
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string value { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        public string label { get; set; }

        /// <summary>
        /// Gets or sets the root entity.
        /// </summary>
        /// <value>The root entity.</value>
        public string rootentity { get; set; }

        /// <summary>
        /// Json format for AutoCompletion creation group
        /// </summary>
        public class GroupAutoCreationJson
        {
            /// <summary>
            /// Gets or sets the title.
            /// </summary>
            /// <value>The title.</value>
            public string title { get; set; }

            /// <summary>
            /// Gets or sets the id.
            /// </summary>
            /// <value>The id.</value>
            public int id { get; set; }
        }
    }
}
