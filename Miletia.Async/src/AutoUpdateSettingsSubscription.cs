/*
 * Instant subscription for automatic update settings, fixed by its constructor to
 * AsyncEventType.AutoUpdateSettings with an AutomaticUpdateEventArgs payload.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class AutoUpdateSettingsSubscription : InstantSubscription<AutomaticUpdateEventArgs>
    {
        /// <summary>
        /// AutoUpdateSettingsSubscription ctor.
        /// </summary>
        public AutoUpdateSettingsSubscription()
            : base(AsyncEventType.AutoUpdateSettings)
        {
        }
    }
}
