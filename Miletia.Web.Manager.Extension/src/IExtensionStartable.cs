namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IManagerExtension interface for an extension waiting a start Event
    /// </summary>
    public interface IExtensionStartable : IManagerExtension
    {
        /// <summary>
        /// Called after all extensions are configured and routed.
        /// </summary>
        void Start();
    }
}
