/*
 * Returns an SSH info object marked as not installed, without any registry, service or port
 * lookup; its other fields keep the values the SecureShellInfo constructor gives them.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
    using Miletia.Common.Windows;

    /// <summary>
    /// SSH adapter.
    /// </summary>
    internal class SecureShellAdapter : RemoteServiceAdapter<SecureShellInfo>
    {
        /// <inheritdoc/>
        internal override SecureShellInfo GetInfo()
        {
            SecureShellInfo result = new SecureShellInfo();

            result.FeatureInstalled = false;

            return result;
        }
    }
}
