using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// Starts or stops the agent's VNC connector to the manager's repeater (Host:Port), under the
    /// repeater id; the notification fields describe what the device user is shown.
    /// </summary>
    [Serializable]
    public class VncProxyModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public VncProxyAction Action { get; set; }
        public string RepeaterId { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ManagerName { get; set; }
        public string ManagerIp { get; set; }
        public VncNotificationType NotificationType { get; set; }
        public string NotificationTitle { get; set; }
        public string NotificationMessage { get; set; }
        public int NotificationTimeout { get; set; }
    }

    public enum VncProxyAction
    {
        Start = 0,
        Stop = 1,
        StopProxy = 2,
        Register = 3
    }

    public enum VncNotificationType
    {
        None = 0,
        Vanished = 1,
        Popup = 2
    }
}
