/*
 * Maps each agent's last pulse to wp_lastpulse. The row is keyed by the agent's id and records the
 * pulse time, online state, delay, current user and MQTT connection flag.
 */
using FluentNHibernate.Mapping;
using Miletia.Common.Mqtt;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for LastPulse object
    /// </summary>
    internal sealed class LastPulseMap : ClassMap<LastPulsePoco>
	{
        #region Fields
        /// <summary>
        /// Suffixe
        /// </summary>
        internal const string suffixe = "lastpulse";
		#endregion

		#region Constructor
        /// <summary>
        /// Constructor 
        /// </summary>
        public LastPulseMap()
        {
            this.Table("wp_lastpulse");

            // With GeneratedBy.Assigned, NHibernate never generates the key, so the caller must
            // set agent_Id before saving. The table therefore holds one row per agent id.
            this.Id(x => x.agent_Id).GeneratedBy.Assigned();
            SchemaUtils.CustomDateTime(this.Map(x => x.LastPulse));
            this.Map(x => x.IsOnline);
            this.Map(x => x.PulseDelay);
            // The UserInfo object is kept in a single column as JSON through SchemaUtils.AsJson
            // rather than in a table of its own.
            SchemaUtils.AsJson<UserInfo>(this.Map(x => x.CurrentUser));
            // The index supports lookups by connection state. Default("0") sets the column default
            // in the generated schema, which applies only when an insert leaves the column out.
            this.Map(x => x.MqttConnected).Index("Index_MqttConnected").Default("0");
        }

		#endregion
	}
}
