namespace Miletia.Dao
{
    /// <summary>
    /// Dao pattern implementation extension
    /// </summary>
    public interface IDaoExtension
    {
        string Name { get; }

        /// <summary>
        /// Tells the caller whether Start should run synchronously or in the background.
        /// </summary>
        bool RunSynchronously { get; }

        void Start();
    }
}
