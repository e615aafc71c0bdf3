/*
 * Grid and API models for updates: UpdateGridModel carries an update's KB article, title,
 * category, severity and agent count, its reboot settings, and an AgentUpdateStatus with error
 * text. UpdateHistoryEntryGridModel records one history entry for an agent, naming the operation
 * and its result code.
 */
using System;
using Newtonsoft.Json;
using Miletia.Common.Api;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Grids;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    public class UpdateGridModel : IGridModel, IApiModel
    {
        public string KBArticle { get; set; }
		public string Title { get; set; }
        public bool EulaAccepted { get; set; }
        public int Agents { get; set; }
        public UpdateCategory Category { get; set; }
        public int Severity { get; set; }
        public DateTime LastDeploymentChangeTime { get; set; }
        public Guid Identifier { get; set; }

        /// <summary>
        /// Nullable, so the reboot behavior can stay unset, unlike the other enum fields here.
        /// </summary>
        public InstallationRebootBehavior? RebootBehavior { get; set; }
        public bool RebootRequired { get; set; }

        public AgentUpdateStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
        public bool Taken { get; set; }

        public DeploymentAction DeploymentAction { get; set; }
    }

    /// <summary>
    /// History entry keyed by AgentId and update Identifier, carrying a Thumbprint string that
    /// HistoryEntryModel lacks.
    /// </summary>
    [Serializable]
    public class UpdateHistoryEntryGridModel : IGridModel
    {
        public int AgentId { get; set; }
        public string MachineName { get; set; }
        public string KBArticle { get; set; }
        public string Title { get; set; }
        public DateTime Date { get; set; }
        public string Thumbprint { get; set; }
        public Guid Identifier { get; set; }
        public UpdateOperation Operation { get; set; }
        public OperationResultCode ResultCode { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
