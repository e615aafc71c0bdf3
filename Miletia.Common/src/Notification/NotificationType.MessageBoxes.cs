namespace Miletia.Common.Notification
{
    /// <summary>
    /// Enumeration Notification Types
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Bubble not interactive mode
        /// </summary>
        Bubble,
        /// <summary>
        /// MessageBox OK
        /// </summary>
        MessageBoxOk,
        /// <summary>
        /// MessageBox Yes/No
        /// </summary>
        MessageBoxYesNo,
        /// <summary>
        /// MessageBox Yes/No with AutoNo
        /// </summary>
        MessageBoxYesNoAutoNo,
    }
}
