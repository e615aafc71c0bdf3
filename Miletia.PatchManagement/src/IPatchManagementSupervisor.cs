using System;
using System.ServiceProcess;
using Miletia.Web.Api.Models.PatchManagement;

namespace Miletia.PatchManagement
{
    /// <summary>
    /// What the update checker job and the update manager ask of the patch management supervisor.
    /// </summary>
    public interface IPatchManagementSupervisor
    {
        PatchManagementSettings Settings { get; }

        ServiceControllerStatus WindowsUpdateServiceStatus { get; }

        void StartWindowsUpdateService(TimeSpan timeout = default);

        void WaitWindowsUpdateService(TimeSpan timeout = default);

        void StopWindowsUpdateService(TimeSpan timeout = default);

        /// <summary>
        /// Refreshes the local update history and sends its changes; with an update identifier,
        /// only the entries of that update.
        /// </summary>
        bool UpdateHistory(DateTime updateTime, Guid? updateId = default);

        /// <summary>
        /// Refreshes the applicable updates and sends their changes; with an update identifier,
        /// only that update.
        /// </summary>
        bool UpdateWindowsUpdates(DateTime updateTime, Guid? updateId = default);

        void SendWindowsUpdateInfo(DateTime date, Exception exceptionRaised);

        bool Publish<T>(string topic, T payload, bool retain = false);
    }
}
