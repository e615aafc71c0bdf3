/*
 * Selects recurrent task configurations by their date window. One query returns those running now,
 * and another returns those whose stop date has passed and still need deactivating. Every
 * comparison uses DateTime.Now at the moment the query is built. In GetAllActive, a DateStop left
 * at DateTime.MinValue counts as having no end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Repository.Tasks
{
    public class DaoConfigurationTaskRecurrent : DaoBase<ConfigurationTaskRecurrent, int>
    {
        public DaoConfigurationTaskRecurrent(DaoTransaction transaction)
            : base(transaction)
        {
        }

        public virtual IList<ConfigurationTaskRecurrent> GetAllActive()
        {
            // A configuration qualifies when it is not disabled and has already started. It must
            // also be either not yet stopped or have DateStop at DateTime.MinValue.
            return session.QueryOver<ConfigurationTaskRecurrent>()
                          .Where(c => !c.Disabled)
                          .And(c => c.DateStart <= DateTime.Now)
                          .And(c => c.DateStop >= DateTime.Now || c.DateStop == DateTime.MinValue)
                          .List();
        }

        public virtual IList<ConfigurationTaskRecurrent> GetAllToDesactivate()
        {
            TaskPoco task = null;
            // First pass: expired configurations that are still flagged Active, or whose next task
            // is in any state other than Success, CompleteWithWarnings, Warning or TimeOut.
            // JoinAlias is an inner join, so configurations without a NextTask are left out here.
            IList<ConfigurationTaskRecurrent> confs1 = session.QueryOver<ConfigurationTaskRecurrent>()
                                                               .JoinAlias(t => t.NextTask, () => task)
                                                               .Where(c => c.DateStop <= DateTime.Now)
                                                               .And(c => c.Active || (task.State != TaskPoco.TaskResponseState.Success && task.State != TaskPoco.TaskResponseState.CompleteWithWarnings &&
                                                                                      task.State != TaskPoco.TaskResponseState.Warning && task.State != TaskPoco.TaskResponseState.TimeOut))
                                                               .List();
            // Drops configurations whose next task ended in Error or Datanull and has a real
            // DateEnd. They are collected first and removed afterwards because confs1 cannot be
            // changed while the loop enumerates it.
            IList<ConfigurationTaskRecurrent> closedConfigs = new List<ConfigurationTaskRecurrent>();
            foreach (ConfigurationTaskRecurrent config in confs1)
                if (config.NextTask.State == TaskPoco.TaskResponseState.Error || config.NextTask.State == TaskPoco.TaskResponseState.Datanull)
                {
                    if (config.NextTask.DateEnd != DateTime.MinValue) closedConfigs.Add(config);
                }
            foreach (ConfigurationTaskRecurrent config in closedConfigs)
                confs1.Remove(config);


            // Second pass reads expired Active configurations without the join, so those lacking a
            // NextTask are included. An Active one removed above can come back here. It is
            // appended without a duplicate check, so a configuration matched by both passes
            // appears twice.
            IList<ConfigurationTaskRecurrent> confs2 = session.QueryOver<ConfigurationTaskRecurrent>()
                                                               .Where(c => c.Active)
                                                               .And(c => c.DateStop <= DateTime.Now)
                                                               .List();
            ((List<ConfigurationTaskRecurrent>)confs1).AddRange(confs2);

            return confs1;

        }
    }
}
