/*
 * Holds optional paging offset and size, one sort property with its order as a string, and filter
 * groups.
 */
namespace Miletia.Dao.Grids
{
  public class GridParameters
  {
    public int?          Offset       { get; set; }
    public int?          Size         { get; set; }
    public string        SortProperty { get; set; }
    public string        SortOrder    { get; set; }
    public GridFilters[] Filters      { get; set; }
  }
}
