namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IManagerExtension pulse linker implementation 
    /// </summary>
    public interface IExtensionPulseable : IManagerExtension
    {
        /// <summary>
        /// The loader never calls this; connecting is left to other callers.
        /// </summary>
        void Connect();
    }
}
