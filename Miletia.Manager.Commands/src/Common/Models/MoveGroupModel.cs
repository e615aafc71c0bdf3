/*
 * Serializable payload carrying a GroupId, target Guids in To and a list of
 * ActAgentToManualSettings, plus the shared message fields.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.AutomaticPolicies;

namespace Miletia.Common.Models
{
    [Serializable]
    public class MoveGroupModel : IModelCommand
	{
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public bool PersistantCmd { get; set; }
        public IList<Guid> To { get; set; }
        public int GroupId { get; set; }
        public IList<ActAgentToManualSettings> Settings { get; set; }

        public MoveGroupModel()
        {
            // Only To is initialised; Settings stays null until the sender assigns it.
            To = new List<Guid>();
		}
	}
}
