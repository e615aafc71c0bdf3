/*
 * Dashboard row for an enrolled agent. Status folds the Unknown flag, the connection state and the
 * incident flag into one OnOffStatus; IsOnline and MqttConnected are not read by it.
 */
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class OnOffDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual bool Unknown { get; set; }
        public virtual bool IsOnline { get; set; }
        public virtual bool MqttConnected { get; set; }
        public virtual AgentConnectionState AgentConnectionState { get; set; }
        public virtual bool InIncident { get; set; }

        public virtual OnOffStatus Status
        {
            get
            {
                // When Unknown is set, Status is Unknown whatever the connection state.
                if (!Unknown)
                {
                    switch (AgentConnectionState)
                    {
                        case AgentConnectionState.Degraded:
                            return OnOffStatus.Degraded;
                        case AgentConnectionState.Online:
                            return OnOffStatus.Online;
                        case AgentConnectionState.Offline:{
                            // Only an offline agent can report an incident: Offline with
                            // InIncident true gives InIncident, false gives Offline.
                            return InIncident ? OnOffStatus.InIncident : OnOffStatus.Offline;
                        }
                    }
                }

                // Also reached for a connection state outside the three named values.
                return OnOffStatus.Unknown;
            }
        }
    }
}
