using Miletia.Common;
using Miletia.Dao;
using Miletia.Dao.Wrapper;
using Miletia.Async;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.PluginsEngine;
using Miletia.VncSecureEngine;

namespace Miletia.Manager.Engine {
    /// <summary>
    /// The task process engine configuration (in-house DI)
    /// </summary>
    internal class TaskProcessEngineConfiguration {

        /// <summary>
        /// Provide default TaskProcessEngine configuration
        /// </summary>
        public static TaskProcessEngineConfiguration Default
            => new TaskProcessEngineConfiguration {
                DaoFactory = new DaoFactory(),
                AdapterFactory = new WrapperAdapterFactory(),
                PluginManager = PluginsManager.Instance,
                VncSecureEngine = Miletia.VncSecureEngine.VncSecureEngine.Instance,
                AgentProcessEngine = new AgentProcessEngine(),
                CommandProcessEngine = new CommandProcessEngine(),
                AsyncRequestEngine = AsyncRequestEngine.Instance
            };

        #region DI

        /// <summary>
        /// Gets or sets the TaskProcessEngine DaoFactory
        /// </summary>
        public DaoFactory DaoFactory { get; set; }

        /// <summary>
        /// Gets or sets TaskProcessEngine adapter factory
        /// </summary>
        public IWrapperAdapterFactory AdapterFactory { get; set; }

        /// <summary>
        /// Gets or sets the TaskProcessEngine plugin manager
        /// </summary>
        public IPluginsManager PluginManager { get; set; }

        /// <summary>
        /// Gets or sets the TaskProcessEngine vnc secure engine
        /// </summary>
        public IVncSecureEngine VncSecureEngine { get; set; }

        /// <summary>
        /// Gets or sets the TaskProcessEngine agent process engine
        /// </summary>
        public AgentProcessEngine AgentProcessEngine { get; set; }

        /// <summary>
        /// Gets or sets the TaskProcessEngine command process engine
        /// </summary>
        public CommandProcessEngine CommandProcessEngine { get; set; }

        /// <summary>
        /// Gets or sets the TaskProcessEngine async request engine
        /// </summary>
        public AsyncRequestEngine AsyncRequestEngine { get; set; }

        /// <summary>
        /// Configuration of DaoFactory
        /// </summary>
        /// <param name="daoFactory"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseDaoFactory(DaoFactory daoFactory)
        {
            // No null check is made here, so passing null replaces the factory and the
            // configuration is left with no DAO factory. Each read of Default builds a fresh
            // configuration, so calls like this one change only that instance and never the next
            // Default.
            DaoFactory = daoFactory;
            // Returning the same instance lets the Use* calls be chained after Default, and the
            // last call for a given service wins.
            return this;
        }

        /// <summary>
        /// Configuration of AdapterFactory
        /// </summary>
        /// <param name="adapterFactory"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseAdapterFactory(IWrapperAdapterFactory adapterFactory)
        {
            // The adapter factory is typed by interface, so any IWrapperAdapterFactory can stand
            // in for the default WrapperAdapterFactory.
            AdapterFactory = adapterFactory;
            return this;
        }

        /// <summary>
        /// Configuration of PluginManager
        /// </summary>
        /// <param name="pluginManager"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UsePluginsManager(IPluginsManager pluginManager)
        {
            // Null is stored as given. When replacing PluginsManager.Instance, only this
            // configuration sees the new manager; the Instance value itself is left as it is.
            PluginManager = pluginManager;
            return this;
        }

        /// <summary>
        /// Configuration of VncSecureEngine
        /// </summary>
        /// <param name="vncSecureEngine"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseVncSecureEngine(IVncSecureEngine vncSecureEngine)
        {
            // Only this configuration's reference changes;
            // Miletia.VncSecureEngine.VncSecureEngine.Instance itself is not altered.
            VncSecureEngine = vncSecureEngine;
            return this;
        }

        /// <summary>
        /// Configuration of AgentProcessEngine
        /// </summary>
        /// <param name="agentProcessEngine"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseAgentProcessEngine(AgentProcessEngine agentProcessEngine)
        {
            // AgentProcessEngine is a concrete type rather than an interface, so a replacement
            // must be that class or derive from it.
            AgentProcessEngine = agentProcessEngine;
            return this;
        }

        /// <summary>
        /// Configuration of CommandProcessEngine
        /// </summary>
        /// <param name="commandProcessEngine"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseCommandProcessEngine(CommandProcessEngine commandProcessEngine)
        {
            // Like the agent engine, this takes the concrete CommandProcessEngine type. Null is
            // accepted without a check.
            CommandProcessEngine = commandProcessEngine;
            return this;
        }

        /// <summary>
        /// Configuration of AsyncRequestEngine
        /// </summary>
        /// <param name="asyncRequestEngine"></param>
        /// <returns>The TaskProcessEngine configuration</returns>
        public TaskProcessEngineConfiguration UseAsyncRequestEngine(AsyncRequestEngine asyncRequestEngine)
        {
            // This overrides the AsyncRequestEngine.Instance set by Default, but only for this
            // configuration object.
            AsyncRequestEngine = asyncRequestEngine;
            return this;
        }
        #endregion DI
    }
}
