using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// The firewall rules of a device. Sent to the agent, AgentActionCalled says what to do with
    /// Rules (for Edit, the new rule comes first and the previous one second); answered by the
    /// agent, Rules lists the rules in force.
    /// </summary>
    [Serializable]
    public class FirewallModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public FirewallAgentActionCalled AgentActionCalled { get; set; }
        public List<FirewallRuleModel> Rules { get; set; } = new List<FirewallRuleModel>();
        public List<FirewallManagementRule> FirewallManagementRules { get; set; } = new List<FirewallManagementRule>();
    }

    /// <summary>
    /// One firewall rule; the address and port lists start empty.
    /// </summary>
    [Serializable]
    public class FirewallRuleModel
    {
        public string Name { get; set; }
        public bool IsEnable { get; set; }
        public FirewallRuleAction Action { get; set; }
        public FirewallRuleDirection Direction { get; set; }
        public FirewallRuleProfiles Profiles { get; set; }
        public FirewallRuleProtocol Protocol { get; set; }
        public FirewallRuleScope Scope { get; set; }
        public FirewallRulePortType LocalPortType { get; set; }
        public FirewallRuleType Type { get; set; }
        public List<string> LocalAddresses { get; set; } = new List<string>();
        public List<string> LocalPorts { get; set; } = new List<string>();
        public List<string> RemoteAddresses { get; set; } = new List<string>();
        public List<string> RemotePorts { get; set; } = new List<string>();
        public string ClassicApp { get; set; }
        public string WinStoreApp { get; set; }
    }

    /// <summary>
    /// A firewall management setting shown on the firewall state page.
    /// </summary>
    [Serializable]
    public class FirewallManagementRule
    {
        public string Name { get; set; }
        public bool IsEnable { get; set; }
    }

    public enum FirewallAgentActionCalled
    {
        None = 0,
        Add = 1,
        Delete = 2,
        Edit = 3
    }

    // The rule settings below carry the Windows Firewall API values (NET_FW_*).
    public enum FirewallRuleAction
    {
        Block = 0,
        Allow = 1
    }

    public enum FirewallRuleDirection
    {
        In = 1,
        Out = 2
    }

    [Flags]
    public enum FirewallRuleProfiles
    {
        Domain = 1,
        Private = 2,
        Public = 4,
        All = 0x7FFFFFFF
    }

    public enum FirewallRuleProtocol
    {
        Icmp = 1,
        Tcp = 6,
        Udp = 17,
        Any = 256
    }

    public enum FirewallRuleScope
    {
        All = 0,
        LocalSubnet = 1,
        Custom = 2
    }

    public enum FirewallRulePortType
    {
        All = 0,
        Specific = 1
    }

    /// <summary>
    /// What the rule filters on: ports, a desktop program or a Store application.
    /// </summary>
    public enum FirewallRuleType
    {
        Port = 0,
        ClassicApp = 1,
        WinStoreApp = 2
    }
}
