/*
 * Plain data holder for one Windows Update history row. It pairs the agent's identity (machine
 * name, IP and MAC address, group name and hierarchy) with the update's date, KB article, title,
 * description, category, operation, result code and support URL.
 */
using System;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Repository.PatchManagement.Models
{
    public class WindowsUpdatesHistoryModel
    {
        public int AgentId { get; set; }
        public string MachineName { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string GroupName { get; set; }
        public string GroupHierarchy { get; set; }
        public DateTime Date { get; set; }
        public string KBArticle { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public UpdateCategory Category { get; set; }
        public UpdateOperation Operation { get; set; }
        public OperationResultCode ResultCode { get; set; }
        public string SupportUrl { get; set; }
    }
}
