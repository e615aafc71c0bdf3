namespace Miletia.ManagerMqtt {
   /// <summary>
   /// Delegate for the engine observing the configuration changed event
   /// </summary>
   /// <param name="configuration">The broker configuration</param>
   public delegate void ConfigurationChangedHandler(BrokerConfiguration configuration);
}
