/*
 * Declares a parameterless, void-returning delegate type named DaoRollbackHandler.
 */
namespace Miletia.Dao
{
    public delegate void DaoRollbackHandler();
}
