/*
 * Two sort directions; ASC and DESC are aliases with the same values.
 */
namespace Miletia.Dao.Grids
{
    public enum SortOrder
    {
        Ascending, Descending,
        ASC = Ascending,
        DESC = Descending
    }
}
