using System.Web.Routing;

namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IManagerExtension routes linker implementation
    /// </summary>
    public interface IExtensionRoutable : IManagerExtension
    {
        /// <summary>
        /// Adds this extension's web routes to the given collection.
        /// </summary>
        void AddRoutes(RouteCollection routes);
    }
}
