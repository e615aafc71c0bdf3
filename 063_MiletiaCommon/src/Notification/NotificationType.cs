using System;

namespace Miletia.Common.Notification
{
   /// <summary>
   /// Numerates the different kinds of the message appearances.
   /// </summary>
   [Serializable]
   public enum NotificationType
   {
       /// <summary>
       /// No type of appearance defined, should only be used when no type is wanted.
       /// </summary>
       None = 0,
       
       /// <summary>
       /// The message is displayed inside a bubble near the notification icon..
       /// </summary>
       Bubble = 1,
       
       /// <summary>
       /// The message is displayed inside a popup alert
       /// </summary>
       Alert = 2
   }
}
