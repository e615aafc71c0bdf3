namespace Miletia.Dao.Grids
{
    /// <summary>
    /// Marks a row model that a grid page can carry.
    /// </summary>
    public interface IGridModel
    {
    }
}
