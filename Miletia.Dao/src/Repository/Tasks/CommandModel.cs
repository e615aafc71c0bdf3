using System;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Repository.Tasks
{
    /// <summary>
    /// One remote command sent to an agent, plus the timing, target host and owning task shown
    /// alongside it.
    /// </summary>
    public class CommandModel
    {
        public int Id { get; set; }
        public DateTime DateScheduled { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateStop { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public ICommand<IModelCommand> BinaryCommand { get; set; }
        public string CommandName { get; set; }
        public string CommandType { get; set; }
        public ResponseState ResponseState { get; set; }
        /// <summary>
        /// When this is null, GetResponseResult falls back to Result, so Result must be set for
        /// commands saved without a reply model.
        /// </summary>
        [Obsolete("Too much data saved in database with BLOB")]
        public IModel ResponseModel { get; set; }
        public CommandResponseResult Result { get; set; }
        public object ResponseData { get; set; }
        public bool HasDownloadLink { get; set; }
        public string ShellResponse { get; set; }
        public string TaskName { get; set; }
        public string LocalizedTaskName { get; set; }
        public TaskPoco.TaskResponseState TaskState { get; set; }
        public bool TaskFinished { get; set; }
        public int TaskId { get; set; }
        public Guid AgentIdentifier { get; set; }

        /// <summary>
        /// The outcome comes from the stored reply model when there is one; otherwise the saved
        /// Result is returned.
        /// </summary>
        public CommandResponseResult GetResponseResult()
        {
            // Read once so the obsolete property is touched in a single place and the null check
            // and the call use the same reference.
            var responseModel = ResponseModel;
            if (responseModel == null)
            {
                return Result;
            }

            return responseModel.GetResult();
        }
    }
}
