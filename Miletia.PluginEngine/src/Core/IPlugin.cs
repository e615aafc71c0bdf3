namespace Miletia.PluginEngine.Core
{
    /// <summary>
    /// Contract every plugin must implement; the lifecycle hooks receive the same context type as
    /// actions.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }

        IPluginBridge PluginBridge { get; }

        void OnStart(ActionContextInfo contextInfo);

        void OnLogin(ActionContextInfo contextInfo);

        void OnUnload( ActionContextInfo contextInfo );
    }

    /// <summary>
    /// Tells whether a failure came from the host or from the plugin.
    /// </summary>
    public enum ErrorType
    {
        None = 0x00000000,
        Engine = 0x00000001,
        Plugin = 0x00000002,
        // Names the agent core switches on: a host failure is a plain error, a plugin's own
        // failure is a detailed one that carries its Data.
        Error = Engine,
        DetailedError = Plugin
    }
}
