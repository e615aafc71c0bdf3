/*
 * Watches the agent's param directory for deleted XML files and sends a fresh AgentInfo through
 * the agent service once neither AutologonState.xml nor WriteFilterState.xml remains. The watcher
 * is created in the constructor but raises nothing until StartWatch subscribes the handler and
 * enables events, and StopWatch undoes both steps.
 */
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Logging;

namespace Miletia.Adapter.Common
{
    /// <summary>
    /// The AgentInfo watcher that watch if files has been deleted to send a new AgentInfo to manager.
    /// </summary>
    public class ParamWatcher
    {
        /// <summary>
        /// Agent service to send AgentInfo
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// Directory to watch the files into
        /// </summary>
        private readonly FileSystemWatcher watcher;

        public ParamWatcher(IAgentService agentService)
        {
            this.agentService = agentService;
            // The path is read once here, so a later change to ParamPath is not followed.
            this.watcher = new FileSystemWatcher(this.agentService.AgentConfiguration.ParamPath, "*.xml");
        }

        /// <summary>
        /// Start watching file deletion
        /// </summary>
        public void StartWatch()
        {
            // This guard keeps repeated StartWatch calls from attaching OnChanged twice, which
            // would send AgentInfo twice per deletion.
            if (!this.watcher.EnableRaisingEvents)
            {
                this.watcher.Deleted += OnChanged;
                this.watcher.EnableRaisingEvents = true;
            }          
        }

        /// <summary>
        /// Stop watching file deletion
        /// </summary>
        public void StopWatch()
        {
            if (this.watcher.EnableRaisingEvents)
            {
                // Events are switched off before the handler is detached, the reverse of
                // StartWatch.
                this.watcher.EnableRaisingEvents = false;
                this.watcher.Deleted -= OnChanged;
            }
        }

        /// <summary>
        /// Each time a file is deleted, check if it's the log or the write filter file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            //send new agentInfo
            if (e.ChangeType == WatcherChangeTypes.Deleted
                && !File.Exists(Path.Combine(this.agentService.AgentConfiguration.ParamPath, "AutologonState.xml"))
                && !File.Exists(Path.Combine(this.agentService.AgentConfiguration.ParamPath, "WriteFilterState.xml")))
            {
                // If only one of the two files is deleted, the other still exists and nothing is
                // sent; any later *.xml deletion sends again while both are absent.
                Logger.GetLogger(this).Debug("Param files for persistance have been delete, send new AgentInfo to manager");
                this.agentService.SendAgentInfo();
            }
        }
    }
}
