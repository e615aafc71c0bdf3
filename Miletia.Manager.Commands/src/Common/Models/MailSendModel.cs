/*
 * Serializable payload for sending an email: recipient address strings, a subject, a body with its
 * BodyArgs array, an HTML flag, a display name, and keyed pictures and attachments with a
 * DeleteAttachments option.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    [Serializable]
    public class MailSendModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public bool PersistantCmd { get; set; }
        public IList<string> To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public object[] BodyArgs { get; set; }
        public bool Html { get; set; }
        public string DisplayName { get; set; }

        public IDictionary<string, object> Pictures { get; set; }
        public IDictionary<string, object> FilesToAttach { get; set; }
        public bool DeleteAttachments { get; set; }

        /// <summary>
        /// To, Pictures, FilesToAttach and BodyArgs start empty so senders can add to them without
        /// null checks; MessageParams, Subject and Body remain null.
        /// </summary>
        public MailSendModel()
        {
            To = new List<string>();
            Pictures = new Dictionary<string, object>();
            FilesToAttach = new Dictionary<string, object>();
            BodyArgs = new object[0];
        }
    }
}
