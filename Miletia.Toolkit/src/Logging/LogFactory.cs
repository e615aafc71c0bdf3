/*
 * Keeps a list of event callbacks with no duplicates and subscribes each of them to every
 * LogEngine it creates. Each engine is tagged with the assembly that called CreateFor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Miletia.Toolkit.Logging
{
    public class LogFactory : MarshalByRefObject, ILogFactory
    {
        private readonly IList<LoggingEventHandler> _callbacks;

        internal LogFactory()
        {
            this._callbacks = new List<LoggingEventHandler>();
        }

        /// <summary>
        /// Returns this so calls can be chained. Engines created earlier keep their old
        /// subscriptions, because callbacks are attached only in CreateFor.
        /// </summary>
        internal LogFactory AddCallback(LoggingEventHandler callback)
        {
            if (!this._callbacks.Contains(callback))
            {
                this._callbacks.Add(callback);
            }

            return this;
        }

        public ILogger CreateFor(Type type, string name)
        {
            // This is the immediate caller's assembly, not the requested type's, and it later
            // selects the log4net repository.
            var assembly = Assembly.GetCallingAssembly();
            var logEngine = new LogEngine(type, assembly, name);
            if (this._callbacks != null && this._callbacks.Count > 0)
            {
                foreach (var callback in this._callbacks)
                {
                    if (callback != null)
                    {
                        logEngine.LoggingEventLogged += callback;
                    }
                }
            }

            return logEngine;
        }
    }
}
