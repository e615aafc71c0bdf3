using Newtonsoft.Json;

namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// It represent a form field
    /// </summary>
    public class JsonFormResult
    {
        /// <summary>
        /// Name of the field being updated.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Value the field view will be updated with
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Description of the Form Field
        /// </summary>
        public string description { get; set; }
    }
}
