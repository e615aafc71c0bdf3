namespace Miletia.Dao.Repository
{
    /// <summary>
    /// Marks the repositories that DaoFactory and DaoContext can create from a transaction.
    /// </summary>
    public interface IDao
    {
    }
}
