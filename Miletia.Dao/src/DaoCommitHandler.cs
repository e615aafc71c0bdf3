/*
 * Declares a parameterless, void-returning delegate type named DaoCommitHandler.
 */
namespace Miletia.Dao
{
    public delegate void DaoCommitHandler();
}
