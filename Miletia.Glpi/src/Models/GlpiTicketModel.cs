using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    /// <summary>
    /// Ticket fields sent to the service; Status and Priority default to 0, which is outside both
    /// documented value lists, so set them explicitly.
    /// </summary>
    public class GlpiTicketModel
    {
        #region Public properties
        /// <summary>
        /// Title of the ticket
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Description of the ticket
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// Status of the ticket. List of values :
        /// 1 : New
        /// 2 : Processing (assigned)
        /// 3 : Processing (planned)
        /// 4 : Pending
        /// 5 : Solved
        /// 6 : Closed
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Priority of the ticket. List of values :
        /// 1 : Very low
        /// 2 : Low
        /// 3 : Medium
        /// 4 : High
        /// 5 : Very high
        /// 6 : Major
        /// </summary>
        [JsonProperty("priority")]
        public int Priority { get; set; }
        #endregion
    }
}
