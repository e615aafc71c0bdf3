/*
 * Stores the security and health summaries reported for an agent. Each LoadEntity creates the
 * agent's DeviceSecurity or DeviceHealth child on first use and copies the model fields into it.
 * It also writes a State string that joins the same values with '|' in a fixed order. Each returns
 * false and changes nothing when either argument is null, and true otherwise.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_9_0 : ManagerAdapter_2_7_0
	{
        public ManagerAdapter_2_9_0() : this(null)
        {
        }

        public ManagerAdapter_2_9_0(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 9, 0);

            Parser = new WrapParserV1(this);
        }

        #region Miletia.Security

        protected bool LoadEntity(AgentPoco poco, DeviceSecurityModel model)
        {
            bool isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                // An existing child is updated in place, and a new one is created only when
                // absent.
                if (ReferenceEquals(poco.DeviceSecurity, null))
                {
                    poco.DeviceSecurity = new DeviceSecurityPoco();
                }

                poco.DeviceSecurity.Antispyware = model.Antispyware;
                poco.DeviceSecurity.Antivirus = model.Antivirus;
                poco.DeviceSecurity.AutoUpdate = model.AutoUpdate;
                poco.DeviceSecurity.Firewall = model.Firewall;
                poco.DeviceSecurity.InternetSettings = model.InternetSettings;
                poco.DeviceSecurity.UACControl = model.UACControl;
                poco.DeviceSecurity.WSCService = model.WSCService;
                // There are seven values in a fixed order, joined by six separators. If each of
                // the seven values formats as 1, State is "1|1|1|1|1|1|1". A null value leaves an
                // empty segment.
                poco.DeviceSecurity.State =
                    $"{model.Antispyware}|{model.Antivirus}|{model.AutoUpdate}|{model.Firewall}|{model.InternetSettings}|" +
                    $"{model.UACControl}|{model.WSCService}";
                return true;
            }

            return isOk;
        }

        protected bool LoadEntity(AgentPoco poco, DeviceHealthModel model)
        {
            bool isOk = false;

            if (!ReferenceEquals(poco, null) && !ReferenceEquals(model, null))
            {
                // An existing child is updated in place, and a new one is created only when
                // absent.
                if (ReferenceEquals(poco.DeviceHealth, null))
                {
                    poco.DeviceHealth = new DeviceHealthPoco();
                }

                poco.DeviceHealth.AvailableFreeSpace = model.AvailableFreeSpace;
                poco.DeviceHealth.AverageCpuConsumption = model.AverageCpuConsumption;
                poco.DeviceHealth.AverageRamConsumption = model.AverageRamConsumption;
                poco.DeviceHealth.SmartStatus = model.SmartStatus;
                // Four values in this order: free space, CPU, RAM, SMART status. For example, 10,
                // 20, 30 and 0 give "10|20|30|0".
                poco.DeviceHealth.State = $"{model.AvailableFreeSpace}|{model.AverageCpuConsumption}|{model.AverageRamConsumption}|{model.SmartStatus}";

                return true;
            }

            return isOk;
        }
        #endregion
    }
}
