/*
 * Lets a command report through IsBlocking whether it blocks.
 */
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    public interface IBlockingCommand
    {
        bool IsBlocking();
    }
}
