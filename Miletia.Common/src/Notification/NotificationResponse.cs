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
        Null = 4,
        TrayNotFound = 5,
        Success = 6,

        // Names the tray and the dispatcher use for the answers above; same values.
        Agreed = Yes,
        Disagreed = No,
        NotAnswer = NoResponse,
        Close = NoResponse
    }
}
