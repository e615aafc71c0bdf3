/*
 * Grid row for one update history entry on an agent: the update, its date, machine and KB article,
 * the operation performed, its result code, and an error code and message held as strings.
 */
using System;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Grids;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    public class HistoryEntryModel : IGridModel
    {
        public int AgentId { get; set; }
        public Guid UpdateIdentifier { get; set; }
        public string Title { get; set; }
        public DateTime Date { get; set; }
        public string MachineName { get; set; }
        public string KBArticle { get; set; }
        public UpdateOperation Operation { get; set; }
        public OperationResultCode ResultCode { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
