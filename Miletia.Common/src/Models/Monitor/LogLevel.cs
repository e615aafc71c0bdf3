namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// Severity of a logged message.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
