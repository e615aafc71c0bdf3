using System;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.PatchManagement
{
    /// <summary>
    /// Reads and drives the local Windows Update agent.
    /// </summary>
    internal interface IUpdateManager
    {
        bool AutomaticUpdatesServiceEnabled { get; }

        DateTime LastAutomaticUpdatesSearch { get; }

        bool AccessDisabled { get; }

        Exception AutomaticUpdatesLastError { get; }

        UpdateHistoryEntry[] GetHistory();

        Update[] GetUpdates(Guid? updateId);

        void Install(Guid updateId, bool waitEnd = false);
    }
}
