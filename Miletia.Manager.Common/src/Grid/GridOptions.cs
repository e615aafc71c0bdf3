namespace Miletia.Manager.Common.Grid
{
    /// <summary>
    /// Grid-wide jqGrid options; Height and Width default to "auto".
    /// </summary>
    public class GridOptions
    {
        public string Url { get; set; }
        public bool Sortable { get; set; }
        public JQGridSortOrder SortOrder { get; set; }
        public string SortName { get; set; }

        public bool Loadonce { get; set; }
        public GridPager GridPager { get; set; }

        /// <summary>
        /// Determines if the total pages text, record text and last pager buttons are to be shown if given.
        /// </summary>
        public bool ViewRecords { get; set; }

        /// <summary>
        /// Autowidth
        /// </summary>
        public bool Autowidth { get; set; }

        /// <summary>
        /// Multiselect
        /// </summary>
        public bool MultiSelect { get; set; }

        /// <summary>
        /// Datatype
        /// </summary>
        public JQGridDataType Type { get; set; }

        /// <summary>
        /// Height
        /// </summary>
        public string Height { get; set; }

        /// <summary>
        /// Width
        /// </summary>
        public string Width { get; set; }

        /// <summary>
        /// Number of rows
        /// </summary>
        public int RowNum { get; set; }

        /// <summary>
        /// Mtype
        /// </summary>
        public JQGridMType Mtype { get; set; }

        public string PostData { get; set; }

        public GridOptions()
        {
            Height = "auto";
            Width = "auto";
        }
    }
}
