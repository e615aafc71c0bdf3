/*
 * Exception with no message or data; callers can only tell it apart by its type.
 */
using System;

namespace Miletia.ManagerMqtt {
   public class MqttNotAvailableException: Exception
   {
      public MqttNotAvailableException():base()
      {
      }
   }
}
