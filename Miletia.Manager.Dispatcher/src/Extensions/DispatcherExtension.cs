/*
 * Runs the manager host as an agent of its own, under the fixed MANAGER_GUID. The constructor
 * builds a ManagerExecutor bound to the manager's pulse engine and attaches a
 * PublishedTaskObserver to that engine. Through that observer, tasks queued for MANAGER_GUID are
 * later fetched and executed by the executor. Configure creates the manager's agent row and its
 * last-pulse row in one transaction when they are missing. PublishInventoryCommand wraps a hidden
 * inventory command in a task and publishes it for a given agent within the caller's transaction.
 */
using System;
using System.Reflection;

using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Tasks;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Manager.Pulse;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Dispatcher.Pulse;
using Miletia.Web.Manager.Extension;

namespace Miletia.Manager.Dispatcher.Extensions
{
    public class DispatcherExtension : IExtensionConfigurable, IManagerExtension, IExtensionPulseable, IDispatcherExtension
    {
        /// <summary>
        /// Identifier of the manager's own agent row: Configure looks the row up by it, and
        /// ManagerExecutor and TaskUtils use it to tag responses and read the task queue. Changing
        /// it makes Configure create a new row on the next run.
        /// </summary>
        internal static readonly Guid MANAGER_GUID = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");

        public IManager Manager { get; private set; }

        public Guid ManagerGuid
        {
            get { return MANAGER_GUID; }
        }

        public IExecutor Executor { get; private set; }

        public DispatcherExtension(IManager manager)
        {
            this.Manager = manager;
            // Executor is assigned before Connect runs, because Connect hands this same instance
            // to the observer.
            Executor = new ManagerExecutor { AgentPulseEngine = this.Manager.PulseEngine };
            // The observer is attached during construction, so task polling starts whether or not
            // Configure is ever called.
            this.Connect();
        }

        public void Configure()
        {
            DaoFactory factory = new DaoFactory();
            DaoTransaction transaction = factory.CreateDaoTransaction();
            DaoAgent daoAgent = factory.CreateDaoAgent(transaction);
            DaoLastPulse daoLastPulse = factory.CreateDaoLastPulse(transaction);
            // The lookup and both saves below share this one transaction, so the agent row and its
            // pulse row are committed together by the Commit further down.
            transaction.Begin(false);

            // Create local manager.
            AgentPoco manager = daoAgent.Get(MANAGER_GUID);
            // A row is built only when none exists; an existing manager row is left untouched, so
            // fields such as DeviceAgentVersion or MachineName are not refreshed on later runs.
            if (manager == null)
            {
                DateTime now = DateTime.Now;
                manager = new AgentPoco();
                LastPulsePoco pulse = new LastPulsePoco();

                manager.AgentIdentifier = MANAGER_GUID;
                manager.CreateDate = now;
                // The version recorded is that of the assembly containing this code, not of any
                // agent binary.
                manager.DeviceAgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                manager.EnrollementDate = now;
                manager.EnrollementState = Common.Domain.Config.EnrollementState.Enrolled;
                manager.InventoryEnabled = false;
                manager.IsInPersistance = false;
                manager.IsInPersistanceFuture = false;
                manager.IsLocalServer = false;
                manager.LastAgentInfo = now;
                manager.Licence = Common.Domain.Config.LicenseType.Registered;
                manager.MachineName = Environment.MachineName;
                // This value is copied unchanged into the pulse row's PulseDelay below.
                manager.PulseDelay = Int32.MaxValue;
                manager.Removed = false;
                manager.SynchronisationEnabled = false;
                manager.SystemDateTime = now;
                manager.LastUpdateSystemDate = now;
                manager.WriteFiltersAvailable = false;
                manager.WriteFilterState = false;
                // The agent is saved before the pulse row is filled because pulse.agent_Id is read
                // from manager.Id afterwards.
                daoAgent.SaveOrUpdate(manager);

                pulse.agent_Id = manager.Id;
                pulse.LastPulse = now;
                pulse.IsOnline = true;
                pulse.PulseDelay = manager.PulseDelay;
                daoLastPulse.Save(pulse);
            }

            transaction.Commit();
            transaction.CloseSession();
        }

        public void Connect()
        {
            this.Manager.PulseEngine.Attach(new PublishedTaskObserver(Executor));
        }

        private void PublishInventoryCommand(AgentPoco manager, DaoTransaction transaction)
        {
            var command = new CommandPoco
            {
                BinaryCommand = new Miletia.Common.Commands.Common.GenerateInventoryCommand
                {
                    Model = new Miletia.Common.Models.Common.GenerateInventoryModel
                    {
                        DoConfiguration = true,
                        DoInventory = true
                    }
                },
                CommandType = typeof(Miletia.Common.Commands.Common.GenerateInventoryCommand).ToString(),
                Guid = Guid.NewGuid()
            };
            // ExecuteCommand copies the command's WebGuid into its response, so this assignment
            // ties the eventual response to command.Guid.
            command.BinaryCommand.WebGuid = command.Guid;

            // Built as a hidden task named after the target's machine, e.g. "Generate inventory -
            // SRV01" for MachineName "SRV01".
            TaskPoco task = new TaskPoco
            {
                Hidden = true,
                Name = string.Format("{0} - {1}", "Generate inventory", manager.MachineName)
            };
            task.Commands.Add(command);
            // The publisher works inside the caller's transaction and is disposed after
            // publishing, so committing is left to the caller.
            using (Miletia.SchedulingEngine.Publisher publisher = new Miletia.SchedulingEngine.Publisher(new DaoFactory(), transaction))
            {
                publisher.PublisherType = PublisherType.ActiveDirectory;
                publisher.PublisherId = 0;
                publisher.PublishTask(task, manager);
            }
        }
    }
}
