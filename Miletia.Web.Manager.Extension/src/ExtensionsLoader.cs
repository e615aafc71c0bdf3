/*
 * Keeps the registered manager extensions in one shared instance and initializes them in three
 * passes: configure, add routes to the global RouteTable, then start. Each pass only picks the
 * extensions that implement the matching interface. A failure in one extension is logged as a
 * warning and the pass moves on to the rest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Routing;
using Miletia.Common.Logging;

namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IExtensionLoader implementation
    /// </summary>
    public class ExtensionsLoader : IExtensionLoader
    {
        /// <summary>
        /// Registration order is kept, so every pass runs the extensions in the order they were
        /// added.
        /// </summary>
        private readonly IList<IManagerExtension> extensions = new List<IManagerExtension>();

        private static readonly object lockInstance = new object();

        /// <summary>
        /// Volatile so that the double-checked lock in Instance never hands out a partly built
        /// object.
        /// </summary>
        private static volatile ExtensionsLoader instance;

        public static ExtensionsLoader Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockInstance)
                    {
                        if (instance == null) instance = new ExtensionsLoader();
                    }
                }

                return instance;
            }
        }

        public void AddExtension(IManagerExtension extension)
        {
            // Duplicates are detected through Equals, so adding the same instance twice keeps a
            // single entry.
            if (!extensions.Contains(extension))
            {
                extensions.Add(extension);
            }
        }

        public void InitializeExtensions()
        {
            // Configuration runs before routes are registered, and starting comes last.
            ConfigureExtensions();
            RoutesExtensions();
            StartExtensions();
        }

        /// <summary>
        /// Returns the first registered extension assignable to T, or default(T) if none matches.
        /// </summary>
        public T GetExtension<T>() where T : IManagerExtension => extensions.OfType<T>().FirstOrDefault();

        private void ConfigureExtensions()
        {
            foreach (var extension in extensions.OfType<IExtensionConfigurable>())
            {
                try
                {
                    extension.Configure();
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Warn($"The extension {extension.GetType().Name} cannot be loaded !", ex);
                }
            }
        }

        private void RoutesExtensions()
        {
            foreach (var extension in extensions.OfType<IExtensionRoutable>())
            {
                try
                {
                    extension.AddRoutes(RouteTable.Routes);
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Warn($"The extension {extension.GetType().Name} cannot be routed !", ex);
                }
            }
        }

        private void StartExtensions()
        {
            foreach (var extension in extensions.OfType<IExtensionStartable>())
            {
                try
                {
                    extension.Start();
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Warn($"The extension {extension.GetType().Name} cannot be started !", ex);
                }
            }
        }
    }
}
