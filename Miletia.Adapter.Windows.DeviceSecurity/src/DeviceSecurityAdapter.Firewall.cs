using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Adapter.Windows.DeviceSecurity
{
    /// <summary>
    /// The Windows Firewall through its COM policy (HNetCfg.FwPolicy2), late-bound as
    /// SecurityProvider reads the firewall manager.
    /// </summary>
    public partial class DeviceSecurityAdapter
    {
        /// <summary>
        /// Without an action or profile states, answers the firewall rules of the device. Add adds
        /// the first rule, Delete removes it by name, Edit replaces the second (former) rule, or
        /// the first one's namesake, by the first; profile states turn each named profile on or
        /// off.
        /// </summary>
        private IModel ManageFirewall(FirewallModel model)
        {
            model = model ?? new FirewallModel();
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
            switch (model.AgentActionCalled)
            {
                case FirewallAgentActionCalled.Add:
                    AddFirewallRule(policy, model.Rules[0]);
                    break;
                case FirewallAgentActionCalled.Delete:
                    policy.Rules.Remove(model.Rules[0].Name);
                    break;
                case FirewallAgentActionCalled.Edit:
                    policy.Rules.Remove(model.Rules[model.Rules.Count > 1 ? 1 : 0].Name);
                    AddFirewallRule(policy, model.Rules[0]);
                    break;
                default:
                    if (model.FirewallManagementRules == null || model.FirewallManagementRules.Count == 0)
                    {
                        model.Rules = new List<FirewallRuleModel>();
                        foreach (var rule in policy.Rules)
                        {
                            model.Rules.Add(ToFirewallRuleModel(rule));
                        }
                        break;
                    }
                    foreach (var profile in model.FirewallManagementRules)
                    {
                        var profileType = (int)(FirewallRuleProfiles)Enum.Parse(typeof(FirewallRuleProfiles), profile.Name, true);
                        ((object)policy).GetType().InvokeMember("FirewallEnabled", BindingFlags.SetProperty, null, policy, new object[] { profileType, profile.IsEnable });
                        Logger.GetLogger(this).Info("Firewall of the {0} profile {1}", profile.Name, profile.IsEnable ? "enabled" : "disabled");
                    }
                    break;
            }
            return model;
        }

        private void AddFirewallRule(dynamic policy, FirewallRuleModel model)
        {
            object rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
            foreach (var value in FirewallRuleValues(model))
            {
                rule.GetType().InvokeMember(value.Key, BindingFlags.SetProperty, null, rule, new[] { value.Value });
            }
            policy.Rules.Add(rule);
            Logger.GetLogger(this).Info("Firewall rule {0} added", model.Name);
        }

        /// <summary>
        /// The properties of a firewall rule (INetFwRule), in the order they are set: ports only
        /// for TCP or UDP once the protocol is set, local ports only when specific, the remote
        /// addresses after the scope, the application after the rule type.
        /// </summary>
        public static IList<KeyValuePair<string, object>> FirewallRuleValues(FirewallRuleModel rule)
        {
            var values = new List<KeyValuePair<string, object>>();
            void Add(string name, object value)
            {
                if (value != null)
                {
                    values.Add(new KeyValuePair<string, object>(name, value));
                }
            }

            Add("Name", rule.Name);
            Add("Enabled", rule.IsEnable);
            Add("Action", (int)rule.Action);
            Add("Direction", (int)rule.Direction);
            Add("Profiles", (int)rule.Profiles);
            Add("Protocol", (int)rule.Protocol);
            if (rule.Protocol == FirewallRuleProtocol.Tcp || rule.Protocol == FirewallRuleProtocol.Udp)
            {
                Add("LocalPorts", rule.LocalPortType == FirewallRulePortType.Specific ? Join(rule.LocalPorts) : null);
                Add("RemotePorts", Join(rule.RemotePorts));
            }
            Add("LocalAddresses", Join(rule.LocalAddresses));
            Add("RemoteAddresses", rule.Scope == FirewallRuleScope.LocalSubnet ? "LocalSubnet" : rule.Scope == FirewallRuleScope.Custom ? Join(rule.RemoteAddresses) : "*");
            Add("ApplicationName", rule.Type == FirewallRuleType.ClassicApp ? rule.ClassicApp : null);
            Add("LocalAppPackageId", rule.Type == FirewallRuleType.WinStoreApp ? rule.WinStoreApp : null);
            return values;
        }

        private static FirewallRuleModel ToFirewallRuleModel(dynamic rule)
        {
            string application = rule.ApplicationName;
            string package = null;
            try
            {
                // INetFwRule3, from Windows 8.
                package = rule.LocalAppPackageId;
            }
            catch (Exception)
            {
            }
            string localPorts = rule.LocalPorts;
            string remoteAddresses = rule.RemoteAddresses;
            return new FirewallRuleModel
                   {
                       Name = rule.Name,
                       IsEnable = rule.Enabled,
                       Action = (FirewallRuleAction)(int)rule.Action,
                       Direction = (FirewallRuleDirection)(int)rule.Direction,
                       Profiles = (FirewallRuleProfiles)(int)rule.Profiles,
                       Protocol = (FirewallRuleProtocol)(int)rule.Protocol,
                       Scope = remoteAddresses == "*" ? FirewallRuleScope.All : remoteAddresses == "LocalSubnet" ? FirewallRuleScope.LocalSubnet : FirewallRuleScope.Custom,
                       LocalPortType = string.IsNullOrEmpty(localPorts) || localPorts == "*" ? FirewallRulePortType.All : FirewallRulePortType.Specific,
                       Type = !string.IsNullOrEmpty(package) ? FirewallRuleType.WinStoreApp : !string.IsNullOrEmpty(application) ? FirewallRuleType.ClassicApp : FirewallRuleType.Port,
                       LocalAddresses = Split(rule.LocalAddresses),
                       LocalPorts = Split(localPorts),
                       RemoteAddresses = Split(remoteAddresses),
                       RemotePorts = Split(rule.RemotePorts),
                       ClassicApp = application,
                       WinStoreApp = package
                   };
        }

        private static string Join(List<string> values)
        {
            return values == null || values.Count == 0 ? null : string.Join(",", values);
        }

        private static List<string> Split(string values)
        {
            return string.IsNullOrEmpty(values) ? new List<string>() : values.Split(',').ToList();
        }
    }
}
