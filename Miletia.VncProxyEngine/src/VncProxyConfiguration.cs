/*
 * Holds the inclusive viewer and agent port ranges that GetAvailablePort scans, plus AutoClose in
 * minutes, where 0 or less disables auto-close. All values are set once in the constructor and
 * cannot change afterwards.
 */
namespace Miletia.VncProxyEngine
{
    public class VncProxyConfiguration
    {
        public int ViewerBeginPort { get; private set; }

        public int ViewerEndPort { get; private set; }

        public int AgentBeginPort { get; private set; }

        public int AgentEndPort { get; private set; }

        public int AutoClose { get; private set; }

        public VncProxyConfiguration(int viewerBeginPort, int viewerEndPort, int agentBeginPort, int agentEndPort, int autoClose)
        {
            this.ViewerBeginPort = viewerBeginPort;
            this.ViewerEndPort = viewerEndPort;
            this.AgentBeginPort = agentBeginPort;
            this.AgentEndPort = agentEndPort;
            this.AutoClose = autoClose;
        }
    }
}
