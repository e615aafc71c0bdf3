using System.Collections.Generic;

namespace Miletia.Web.Manager.Controllers
{
    /*
     * Define Alert detail stored during opening or closing of an incident
     */
    public abstract class IncidentNotificationDetails
    {
        /// <summary>
        /// Lists start empty so an incident with no recipients of a kind still serializes as empty
        /// arrays, not null.
        /// </summary>
        public List<string> MailingLists { get; set; } = new List<string>();
        public List<string> EmailAddresses { get; set; } = new List<string>();
        public List<string> CustomFields { get; set; } = new List<string>();
    }

    /*
     * Define Alert details sent on incident opening.
     */
    public class OpenedIncidentNotificationDetails : IncidentNotificationDetails
    {
        /*
         * Inventory attachment to incident
         */
        public string Attachment { get; set; }
    }

    /*
     * Define Alert details sent on incident closing.
     */
    public class ClosedIncidentNotificationDetails : IncidentNotificationDetails
    {
    }
}
