/*
 * Agent-to-server exchange: a hello carrying agent info, polling the task queue with an out flag
 * for whether the server answered, acknowledging commands by GUID, sending responses and device
 * status, and a goodbye with a stop reason.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;

namespace Miletia.Common.Communication
{
    public interface ICommunication
    {
        object Hello(AgentInfo agentInfo);
        List<Task> GetTasksQueue(int pulseFrequency, bool isProcessingCommands, bool mqttIsConnected, out bool serverResponded);
        bool AckCommands(IList<Guid> guids);
        bool SendResponse(CommandResponse response);
        bool? SendResponseMonitoring(CommandResponse response);
        bool SendDeviceStatus(IDeviceStatus deviceStatus);
        bool Goodbye(AgentStopReason reason);
    }
}
