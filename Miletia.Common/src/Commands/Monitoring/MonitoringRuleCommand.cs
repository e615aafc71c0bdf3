using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Monitoring
{
    /// <summary>
    /// Adds, removes or lists the monitoring rules held by the monitoring adapter.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class MonitoringRuleCommand : Command<MonitoringRuleModel>
    {
        public const string GUID = "2C6E1B0F-5A7D-4E43-9B1A-6F0D8E3C4A21";
        public override Guid AdapterGuid => new Guid("EB8361F5-BC41-4B6B-8CA6-8D637B0368A6");
        public override Guid ControllerGuid => new Guid("5471045E-4951-45D6-9037-75420DC523E5");
        public override Guid CommandGuid => typeof(MonitoringRuleCommand).GUID;
    }
}
