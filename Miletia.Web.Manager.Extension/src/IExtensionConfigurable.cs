namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IManagerExtension configurable implementation
    /// </summary>
    public interface IExtensionConfigurable : IManagerExtension
    {

        /// <summary>
        /// Called once per initialization, before routing and starting.
        /// </summary>
        void Configure();
    }
}
