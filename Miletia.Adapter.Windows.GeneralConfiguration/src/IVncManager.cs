/*
 * Declares the VNC operations a caller can request: service detection and reload, proxy stop,
 * agent connector start, viewer service setup and remote connection checks.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration
{
    public interface IVncManager
    {
        bool ProViewerServiceFound();
        void ReloadVncServices();

        void StopVncProxyAction();

        void StartAgentConnector(string managerName, int port, string repeaterId,
                                 string serverUrl, int localPort);

        void ConfigureProViewerService(string repeaterId, string managerIp, int port);

        void MakeProViewerServiceReady();

        void CheckRemoteConnection(string serverUrl, int port);
    }
}
