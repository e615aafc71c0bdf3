/*
 * Adds a first-response flag and a GUID list to a CommandResponse. The constructor copies date,
 * notification, value and UI message but not WebGuid, and leaves ListOfGuid null.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    public class CommandResponseMonitoring : CommandResponse
    {
        public bool IsFirst { get; set; }

        public List<Guid> ListOfGuid { get; set; }

        public CommandResponseMonitoring(CommandResponse commandResponse)
        {
            Date = commandResponse.Date;
            NotificationResponse = commandResponse.NotificationResponse;
            ResponseValue = commandResponse.ResponseValue;
            VisualResponse = commandResponse.VisualResponse;
        }
    }
}
