/*
 * Routes each incoming notification to the shared main form. Balloon messages become a bubble.
 * Question, message and JSON script messages open a message box, and its answer is returned.
 */
using System;

using Miletia.Adapter.Common;
using Miletia.Common.Logging;
using Miletia.Common.Notification;
using Miletia.Common.Agent;
using Miletia.Common.Models;

using Miletia.Notification.Windows.Forms;

namespace Miletia.Notification.Windows.Remoting
{
	public class WindowsNotificationObserver : NotificationObserver
	{
		public WindowsNotificationObserver()
		{
			// Both adapter lookups pass this observer to the factory singleton.
			SetAdapters(AdapterFactory.GetInstance().GetAdapterCommon(this),
				AdapterFactory.GetInstance().GetLoadedAdapters(this));
		}

		public override NotificationResponse ReceiveMessage(NotificationMessage message)
		{
			Logger.GetLogger(this).Info("Observer receive a message : {0}", message.Message);
			// Balloon and unlisted types return NotAnswer, because only the message-box path
			// produces a response.
			NotificationResponse response = NotificationResponse.NotAnswer;
			switch (message.Type)
			{
				case NotificationType.Balloon:
					MainForm.GetInstance().ShowNotificationBubble(message);
					break;
				case NotificationType.Question:
				case NotificationType.Message:
				case NotificationType.JsonScript:
					response = MainForm.GetInstance().ShowNotificationMessageBox(message);
					break;
			}
			return response;
		}
	}
}
