/*
 * Describes how a task recurs: a stop date, a Unit/Value pair, and an
 * ExpirationUnit/ExpirationValue pair. Each pair is a RecurrentUnit with an integer count.
 * TaskOptionsJson embeds it.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Json
{
    [DataContract(Name = "miletia-d${Version}.common.domain.json.manager.miletia", Namespace = "common.domain.json.manager.miletia")]
    public class RecurrentOptionsJson
	{
        public DateTime DateStop { get; set; }
        public RecurrentUnit Unit { get; set; }
        public int Value { get; set; }
        public RecurrentUnit ExpirationUnit { get; set; }
        public int ExpirationValue { get; set; }

	}
}
