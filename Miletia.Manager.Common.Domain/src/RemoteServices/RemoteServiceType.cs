/*
 * Remote access kinds, numbered in order from Unknown 0 to ProViewer 5.
 */
namespace Miletia.Manager.Common.Domain.RemoteServices
{
    public enum RemoteServiceType
    {
        Unknown = 0,
        RemoteDesktop,
        VNC,
        TeamViewer,
        SecureShell,
        ProViewer
    }
}
