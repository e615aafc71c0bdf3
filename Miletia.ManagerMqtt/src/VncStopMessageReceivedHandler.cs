namespace Miletia.ManagerMqtt {
   /// <summary>
   /// Delegate for receiving notifications of specific activities
   /// </summary>
   /// <param name="repeaterId">The id of the repeater</param>
   public delegate void VncStopMessageReceivedHandler(string repeaterId);
}
