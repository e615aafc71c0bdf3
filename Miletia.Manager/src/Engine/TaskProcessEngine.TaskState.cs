using System.Linq;
using Miletia.Common.AutomaticPolicies;
using Miletia.Dao;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Engine
{
    public partial class TaskProcessEngine
    {
        /// <summary>
        /// Sets the state of the task from the states of its command responses (published while
        /// none is answered, processing while some are, then completed, failed or partially failed)
        /// and, when the state changes, runs the task triggers of the automatic policies.
        /// </summary>
        private void UpdateTaskState(DaoTransaction transaction, TaskPoco task, DaoCommandResponse.CommandResponseStates states, TaskAssignedPoco taskAssigned)
        {
            int pending = states.Get(ResponseState.Published) + states.Get(ResponseState.Taken) + states.Get(ResponseState.Scheduled);
            int failed = states.Counts.Where(x => IsFailedResponse(x.Key)).Sum(x => x.Value);

            TaskPoco.TaskResponseState state;
            TriggerType? trigger = null;
            if (pending == states.Total)
            {
                state = TaskPoco.TaskResponseState.Published;
            }
            else if (pending > 0)
            {
                state = TaskPoco.TaskResponseState.Processing;
                trigger = failed > 0 ? TriggerType.TaskFailedInProgress : (TriggerType?)null;
            }
            else if (failed == 0)
            {
                state = TaskPoco.TaskResponseState.Completed;
                trigger = TriggerType.TaskSucceeded;
            }
            else
            {
                state = failed == states.Total ? TaskPoco.TaskResponseState.Failed : TaskPoco.TaskResponseState.PartialFailed;
                trigger = TriggerType.TaskFailed;
            }

            if (task.State == state)
            {
                return;
            }

            task.State = state;
            if (trigger.HasValue)
            {
                Publisher.CreateAndPerformTaskDataTrigger(task, taskAssigned, transaction, trigger.Value);
            }
        }

        private static bool IsFailedResponse(ResponseState state)
        {
            return state.IsErrorState() || state == ResponseState.ServerError ||
                   state == ResponseState.CommandErrorResponse || state == ResponseState.CommandErrorResponseWithReboot;
        }
    }
}
