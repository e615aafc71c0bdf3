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
       Alert = 2,

       // Kinds named by the adapters and the notification program.
       Information = 3,
       Warning = 4,
       Reboot = 5,
       YesOrNo = 6,
       Popup = 7,
       Vanished = 8,
       Question = 9,
       Message = 10,
       JsonScript = 11,
       Action = 12,
       ActionAsk = 13,
       ActionLock = 14,

       /// <summary>
       /// Other names of the kinds above, same values.
       /// </summary>
       Balloon = Bubble,
       Info = Information
   }
}
