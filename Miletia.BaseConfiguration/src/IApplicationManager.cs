namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// Interface IApplicationManager.
    /// </summary>
    public interface IApplicationManager
    {
        /// <summary>
        /// Sets the configuration value for the specified key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="value">The value.</param>
        void SetConfig(string key, object value);
        /// <summary>
        /// Gets the configuration value for the specified key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <returns></returns>
        string GetConfig(string key);
    }
}
