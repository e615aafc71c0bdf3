/*
 * Five boolean pager flags named add, edit, del, search and refresh, all false by default.
 */
namespace Miletia.Manager.Common.Grid
{
    public class GridPagerAttributes
    {
        public bool add { get; set; }
        public bool edit { get; set; }
        public bool del { get; set; }
        public bool search { get; set; }
        public bool refresh { get; set; }
    }
}
