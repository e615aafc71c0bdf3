/*
 * Non-generic delayed subscription; its constructor sets the event type to
 * AsyncEventType.LogCommands and it adds no state.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class CommandsListSubscription : DelayedSubscription
    {
        /// <summary>
        /// CommandsListSubscription ctor.
        /// </summary>
        public CommandsListSubscription()
            : base(AsyncEventType.LogCommands)
        {
        }
    }
}
