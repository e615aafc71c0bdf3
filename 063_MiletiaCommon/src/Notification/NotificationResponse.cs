namespace Miletia.Common.Notification
{
    /// <summary>
    /// Enumeration Notification Responses
    /// </summary>
    public enum NotificationResponse
    {
        /// <summary>
        /// Null is a value here, unlike the null reference.
        /// </summary>
        No = 0,
        Yes = 1,
        Ok = 2,
        NoResponse = 3,
        Null = 4
    }
}
