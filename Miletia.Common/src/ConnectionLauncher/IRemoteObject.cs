/*
 * A remote endpoint that takes connection launcher info and returns a success flag.
 */
namespace Miletia.Common.ConnectionLauncher
{
    public interface IRemoteObject
    {
        bool SendInfo(InfoConnectionLauncher infoConnectionLauncher);
    }
}
