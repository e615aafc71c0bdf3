/*
 * Serializable result of a command: when it was produced, an IModel value, a notification, a GUID
 * and a message for the UI. The parameterless constructor lets serializers create it.
 */
using System;
using System.Xml.Serialization;
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    [Serializable]
    public class CommandResponse
    {
        #region Properties
        /// <summary>Date of the response</summary>
        public DateTime Date { get; set; }

        /// <summary>The response in IModel</summary>
        public IModel ResponseValue { get; set; }

        /// <summary>Notification</summary>
        public NotificationResponse NotificationResponse { get; set; }

        /// <summary>
        /// The CommandResponseMonitoring copy constructor leaves this as Guid.Empty.
        /// </summary>
        public Guid WebGuid { get; set; }

        /// <summary>Message to display in UI</summary>
        public string VisualResponse { get; set; }
        #endregion

        #region Constructor
        /// <summary>Constructeur de sérialization</summary>
        public CommandResponse()
        {
        }
        #endregion
    }
}
