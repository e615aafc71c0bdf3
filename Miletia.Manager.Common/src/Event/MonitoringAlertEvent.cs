using System;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Common.Event
{
  /// <summary>
  /// The event is static, so a handler stays attached until it unsubscribes, and it sees alerts
  /// from every sender.
  /// </summary>
  public static class AlertReceivedEvent
  {
    /// <summary>
    ///   Occurs when an alert is received from a monitoring
    /// </summary>
    public static event AlertReceivedEventHandler AlertReceived;

    public delegate void AlertReceivedEventHandler(object sender, AlertReceivedEventArgs e);

    /// <summary>
    /// The cast selects the private IEntity overload, so only MonitoringAlertPoco values enter
    /// through the public path.
    /// </summary>
    public static void ReceiveAlert(object sender, MonitoringAlertPoco alert)
    {
      ReceiveAlert(sender, (IEntity)alert);
    }

    /// <summary>
    ///   Triggers the alert received event
    /// </summary>
    /// 
    /// <param name="sender">The object triggering the alert</param>
    private static void ReceiveAlert(object sender, IEntity alert)
    {
      var args = new AlertReceivedEventArgs { Alert = alert };
      OnAlertReceived(sender, args);
    }

    /// <summary>
    ///   Invokes the AlertReceived event handler
    /// </summary>
    private static void OnAlertReceived(object sender, AlertReceivedEventArgs e)
    {
      // With no subscriber the alert is dropped and nothing is thrown.
      if (AlertReceived != null)
      {
        AlertReceived(sender, e);
      }
    }
  }

  public class AlertReceivedEventArgs : EventArgs
  {
    /// <summary>
    /// The internal setter means a handler can read the alert but cannot replace it for later
    /// handlers.
    /// </summary>
    public IEntity Alert { get; internal set; }
  }
}
