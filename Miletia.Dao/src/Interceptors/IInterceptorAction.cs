namespace Miletia.Dao.Interceptors
{
    /// <summary>
    /// This interceptor path will execute an action before
    /// committing transaction to the database
    /// </summary>
    public interface IInterceptorAction
    {
        /// <summary>
        /// Identifies the action when several run before the same commit.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Custom transaction interceptor behavior
        /// </summary>
        void Do();
    }
}
