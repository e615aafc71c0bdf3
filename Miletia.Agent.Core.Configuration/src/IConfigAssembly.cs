namespace Miletia.Agent.Core.Configuration
{
    /// <summary>
    /// A plug-in assembly declared in the configuration file.
    /// </summary>
    public interface IConfigAssembly
    {
        /// <summary>
        /// Name of the assembly
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// File name for the assembly (dll, exe)
        /// </summary>
        string File { get; set; }

        /// <summary>
        /// Load's the referenced assembly in the current domain
        /// </summary>
        void LoadAssembly();
    }
}
