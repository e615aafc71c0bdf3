/*
 * Serializable payload for a rule deployment command: the shared message fields, target Guids in
 * To, a RuleId, a RecipeId and a RemoveCommand flag.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    [Serializable]
    public class DeployRuleModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public bool PersistantCmd { get; set; }
        public IList<Guid> To { get; set; }
        public int RuleId { get; set; }
        public int RecipeId { get; set; }
        public bool RemoveCommand { get; set; }

        public DeployRuleModel()
        {
            // Only To is created here, so senders can add targets at once; MessageParams stays
            // null until set.
            To = new List<Guid>();
        }
    }
}
