using Miletia.Common.Command;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.AndroidDevicesManagement
{
    /// <summary>
    /// Android device command completion event handler.
    /// </summary>
    public delegate void AndroidDeviceCommandCompletedHandler(DaoTransaction daoTransaction, AgentPoco agent, CommandResponse commandResponse);
}
