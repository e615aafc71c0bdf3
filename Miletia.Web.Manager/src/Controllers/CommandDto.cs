/*
 * Flat, field-only record that combines a command with its task, target host and response details,
 * so one object describes a single command's execution. TaskStatus uses the task domain's
 * response-state enum, while ResponseState is kept as a plain string.
 */
using System;
using System.Threading.Tasks;
using Miletia.Common.Command;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using static Miletia.Manager.Common.Domain.Tasks.TaskPoco;

namespace Miletia.Web.Manager.Controllers
{
    public class CommandDto
    {
        public int Id;
        public ICommand Command;
        public string TaskStateName;
        public string Hostname;
        public string IpAddress;
        public string CommandName;
        public int CommandOrder;
        public DateTime ResponseRecieveDate;
        public DateTime ResponseReturnDate;
        public string ResponseState;
        public string ResponseResult;
        public int TaskId;
        public TaskResponseState TaskStatus;
        public DateTime TaskScheduledStartDate;
        public DateTime TaskScheduledStopDate;
        public string TaskScheduledType;
        public string TaskName;
        public bool TaskIsNotFinished;
    }
}
