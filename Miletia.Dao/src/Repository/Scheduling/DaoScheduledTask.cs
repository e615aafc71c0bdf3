using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Repository.Scheduling
{
    /// <summary>
    /// Selects the tasks created by a schedule so they can be paused or resumed together with it.
    /// </summary>
    public class DaoScheduledTask : DaoBase<ScheduledTaskPoco, int>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transaction">transaction</param>
        public DaoScheduledTask(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Gets all scheduled tasks for the specified configuration
        /// </summary>
        /// <param name="configuration">Scheduling configuration</param>
        /// <returns>Scheduled tasks</returns>
        public IList<ScheduledTaskPoco> GetAll(SchedulingConfiguration configuration)
        {
            // Returns every task of the schedule regardless of state.
            return session.QueryOver<ScheduledTaskPoco>().Where(x => x.Configuration == configuration).List();
        }

        /// <summary>
        /// Gets all scheduled tasks for the specified configuration for disabling, excepting those stopped and finished
        /// </summary>
        /// <param name="configuration">Scheduling configuration</param>
        /// <param name="stopInProgress">If true, also fetch the tasks being stopped</param>
        /// <returns>Scheduled tasks</returns>
        public IList<ScheduledTaskPoco> GetAllForDisabling(SchedulingConfiguration configuration,
            bool stopInProgress)
        {
            ScheduledTaskPoco entity = null;
            // The states are OR-ed together and then AND-ed with the schedule match, so a task is
            // picked when it belongs to the schedule and is in any listed state.
            var states = new Disjunction();

            states
                .Add(Restrictions.Eq(Projections.Property(() => entity.State), TaskPoco.TaskResponseState.INPROGRESS))
                .Add(Restrictions.Eq(Projections.Property(() => entity.State), TaskPoco.TaskResponseState.WAITING));

            // Tasks already being stopped are only picked when the caller asks for them, so a
            // repeat disable does not touch them otherwise.
            if (stopInProgress)
                states.Add(Restrictions.Eq(Projections.Property(() => entity.State),
                    TaskPoco.TaskResponseState.STOPPING));

            return
                QueryUtils.CreateCriteria<ScheduledTaskPoco>(session, () => entity)
                    .Add(
                        Restrictions.Eq(Projections.Property(() => entity.Configuration),
                            configuration))
                    .Add(states)
                    .List<ScheduledTaskPoco>();
        }

        /// <summary>
        /// Gets all stopped scheduled tasks for the specified configuration for enabling, when a previous state
        /// exists and the stop date has not passed
        /// </summary>
        /// <param name="configuration">Scheduling configuration</param>
        /// <returns>Scheduled tasks</returns>
        public IList<ScheduledTaskPoco> GetAllForEnabling(SchedulingConfiguration configuration)
        {
            // Only stopped tasks that still have a previous state to go back to and whose stop
            // date is now or later are resumed; a null stop date never matches, so such tasks stay
            // stopped.
            ScheduledTaskPoco entity = null;

            return
                QueryUtils.CreateCriteria<ScheduledTaskPoco>(session, () => entity)
                    .Add(
                        Restrictions.Eq(Projections.Property(() => entity.Configuration),
                            configuration))
                    .Add(
                        Restrictions.Eq(Projections.Property(() => entity.State),
                            TaskPoco.TaskResponseState.STOPPED))
                    .Add(Restrictions.IsNotNull(Projections.Property(() => entity.PreviousState)))
                    .Add(Restrictions.Ge(Projections.Property(() => entity.DateStop),
                        DateTime.UtcNow))
                    .List<ScheduledTaskPoco>();
        }
    }
}
