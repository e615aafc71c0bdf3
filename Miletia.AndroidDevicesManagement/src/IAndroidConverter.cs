namespace Miletia.AndroidDevicesManagement
{
    /// <summary>
    /// Each implementation chooses its own result type, so callers must cast the returned object
    /// themselves.
    /// </summary>
    public interface IAndroidConverter
    {
        /// <summary>
        /// Convert value returning specific type.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <returns>Value converted.</returns>
        object ConvertValue(string value);
    }
}
