/*
 * Serializable settings pair holding an expression and a custom group name.
 */
using System;

namespace Miletia.Common.AutomaticPolicies
{
    [Serializable]
    public class ActAgentToManualSettings
    {
        public string Expression { get; set; }
        public string CustomGroupName { get; set; }
    }
}
