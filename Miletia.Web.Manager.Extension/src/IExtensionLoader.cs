namespace Miletia.Web.Manager.Extension
{
    /// <summary>
    /// Represents a IExtensionLoader interface
    /// </summary>
    public interface IExtensionLoader
    {
        /// <summary>
        /// Gives null when no registered extension is of type T.
        /// </summary>
        T GetExtension<T>() where T : IManagerExtension;
    }
}
