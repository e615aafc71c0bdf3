namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using Miletia.Common.Logging;
    using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
    using Miletia.Common.Windows.RegistryUtils;

    /// <summary>
    /// Abstract remote service adapter.
    /// </summary>
    /// <typeparam name="T">Service type</typeparam>
    internal abstract class RemoteServiceAdapter<T> where T : RemoteServiceInfo
    {
        protected ILogger _logger;
        protected LocalMachineRegistryUtils _localMachine;

        /// <summary>
        /// Service info getter.
        /// </summary>
        /// <returns>Service data instance</returns>
        internal abstract T GetInfo();

        /// <summary>
        /// Each subclass instance gets its own logger and a local machine registry accessor.
        /// </summary>
        internal RemoteServiceAdapter()
        {
            _logger = Logger.GetLogger(this);
            _localMachine = new LocalMachineRegistryUtils();
        }
    }
}
