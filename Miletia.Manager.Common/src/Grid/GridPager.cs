/*
 * Pager settings for a grid: button attributes, a filter-toolbar flag, and a default toolbar
 * search operator of "eq".
 */
namespace Miletia.Manager.Common.Grid
{
    public class GridPager
    {
        public string Accessor = null;
        public GridPagerAttributes Attributes { get; set; }
        public bool HasFilterToolBar { get; set; }
        public string ToolBarDefaultSearch { get; set; }

        public GridPager()
        {
            ToolBarDefaultSearch = "eq";
        }
    }
}
