/*
 * Holds the endpoints, client id, topic roots and credentials built by MqttIdentityResolver, and
 * hands the credentials to an agent only when its reported version is new enough.
 */
using System;
using Miletia.Common.Actions;
using Miletia.Common.Agent;

namespace Miletia.ManagerMqtt
{
   public class MqttInfo
   {
      private readonly MqttCredentials _mqttCredentials;
      /// <summary>
      /// "2.25" or "3.0" receive credentials, while "2.3" (minor 3 is below 25), a null agent or an
      /// unparsable version receive null.
      /// </summary>
      private static readonly Version MinimalAgentVersion = new Version(2, 25);

      public string SslEndPoint { get; internal set; }

      public string WssEndPoint { get; internal set; }

      public string MqttClientId { get; internal set; }

      public string MqttRootTopic { get; internal set; }

      public string MqttRootTopicForAgents { get; internal set; }



      internal MqttInfo(MqttCredentials mqttCredentials) {
         _mqttCredentials = mqttCredentials ?? throw new ArgumentNullException(nameof(mqttCredentials));
      }

      public MqttCredentials GetCredentials()
      {
         return _mqttCredentials;
      }

      public MqttCredentials GetCredentials(AgentInfo agentInfo)
      {
         if (null != agentInfo && !String.IsNullOrWhiteSpace(agentInfo.DeviceAgentVersion) &&
             Version.TryParse(agentInfo.DeviceAgentVersion, out var agentVersion) &&
             agentVersion.CompareTo(MinimalAgentVersion) >= 0)
         {
            return _mqttCredentials;
         }

         return null;
      }
   }
}
