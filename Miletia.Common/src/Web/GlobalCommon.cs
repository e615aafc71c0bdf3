using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Web
{
    /// <summary>
    /// Base of the web manager's HttpApplication. It keeps the engines the application registers
    /// at start (shared by every HttpApplication instance) and gives the libraries the running
    /// application; what depends on the manager's engines is left to the application.
    /// </summary>
    public abstract class GlobalCommon : HttpApplication, IApplicationWeb
    {
        private static readonly ConcurrentDictionary<Type, object> Engines = new ConcurrentDictionary<Type, object>();

        private static HttpContext startContext;

        protected GlobalCommon()
        {
            Instance = this;
        }

        public static GlobalCommon Instance { get; private set; }

        /// <summary>
        /// The context of the request being served, or outside requests the one the application
        /// kept at start.
        /// </summary>
        public static HttpContext HttpContext
        {
            get { return System.Web.HttpContext.Current ?? startContext; }
            protected set { startContext = value; }
        }

        /// <summary>
        /// The registered engine of type T (or derived from it), null when none is.
        /// </summary>
        public T GetEngine<T>() where T : class
        {
            object engine;
            return Engines.TryGetValue(typeof(T), out engine) ? (T)engine : Engines.Values.OfType<T>().FirstOrDefault();
        }

        protected static void RegisterEngine(object engine)
        {
            Engines[engine.GetType()] = engine;
        }

        public abstract string DownloadUrl { get; }

        /// <summary>
        /// The address agents use to reach this manager.
        /// </summary>
        public abstract string GetServerUrl();

        /// <summary>
        /// Records an agent that said hello.
        /// </summary>
        public abstract void AddAgent(AgentInfo agentInfo);

        /// <summary>
        /// Asks the agent to synchronize now, so it fetches its pending tasks.
        /// </summary>
        public abstract void SynchronizeAgent(Guid agentIdentifier);

        public abstract void AddCommand(ICommand<IModelCommand> command, bool notify);
    }
}
