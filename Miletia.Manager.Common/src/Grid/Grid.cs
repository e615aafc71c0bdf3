using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Grid
{
    /// <summary>
    /// Server-side settings for one jqGrid, passed to the view that builds it.
    /// </summary>
    public class Grid
    {
        /// <summary>
        /// jqGrid cell-edit settings; cells are saved to Cellurl, and editing stays off until
        /// CellEdit is set.
        /// </summary>
        public string Cellsubmit = "remote";
        public bool CellEdit = false;

        public Grid()
        {
            JsonColumns = new List<GridColumn>();
            JsonColumnNames = new List<string>();
            Options = new GridOptions();
            AltCssClass = "AltRowClass";
            // RowList starts null, so no page-size choice is offered unless one is set.
            RowList = null;
        }

        /// <summary>
        /// Add the column to grid.
        /// Every jqGrid column must have a unique name.
        /// </summary> 
        /// <param name="name">Name of the column (unique in grid)</param>
        /// <param name="index">Name used in IList source
        /// If a colum is defined as: new jqGridHtmlColumn() { Name = "Car_ID", Index = "Car.ID" };
        /// When values are given to the jqGrid the grid will look for the value Car.ID in the IList.
        /// </param>
        /// <param name="hidden">Make the column hidden or visible</param>
        /// <param name="align">How to align the column data</param>
        /// <param name="sortable">Is the column sortable</param>
        public void AddColumn(string name, string index, bool hidden = false, GridAlign align = GridAlign.Left, bool sortable = false, GridSortType? sorttype = null, GridFormatter? formatter = null, string width = "", bool search = true)
        {
            // Column names must be unique in the grid; adding a name twice is not rejected here.
            var gridColumn = new GridColumn
            {
                name = name,
                index = index,
                align = align,
                hidden = hidden,
                sortable = sortable,
                sorttype = sorttype,
                formatter = formatter,
                width = width,
                search = search
            };
            JsonColumns.Add(gridColumn);
        }

        /// <summary>
        /// Same as AddColumn, but hidden and align have no defaults and formatting options can be
        /// supplied.
        /// </summary>
        public void AddColumnWithFormatOption(string name, string index, bool hidden, GridAlign align, bool sortable = false, GridSortType? sorttype = null, GridFormatter? formatter = null, GridFormatOptions? formatOption = null, string width = "", bool search = true)
        {
            var gridColumn = new GridColumn
            {
                name = name,
                index = index,
                align = align,
                hidden = hidden,
                sortable = sortable,
                sorttype = sorttype,
                formatter = formatter,
                formatoptions = formatOption,
                width = width,
                search = search
            };
            JsonColumns.Add(gridColumn);
        }

        public void AddEditableColumn(string name, string index, bool hidden, GridAlign align, bool sortable = false, GridSortType? sorttype = null, GridFormatter? formatter = null, string width = "", bool search = true)
        {
            var gridColumn = new GridColumn
            {
                name = name,
                index = index,
                align = align,
                hidden = hidden,
                sortable = sortable,
                sorttype = sorttype,
                formatter = formatter,
                width = width,
                search = search
            };
            // Editable columns only take effect when CellEdit is true.
            gridColumn.editable = true;
            JsonColumns.Add(gridColumn);
        }

        /// <summary>
        /// Unique name of the grid
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Css class used for alternate rows
        /// </summary>
        public string AltCssClass { get; set; }

        /// <summary>
        /// Content (usually HTML) which gets rendered in the div used for storing jqGridHtml results
        /// </summary>
        public string HtmlContent { get; set; }

        #region JSON
        public List<GridColumn> JsonColumns { get; set; }
        public List<string> JsonColumnNames { get; set; }
        public int[] RowList { get; set; }
        public string Rows { get; set; }

        public string Accessor { get; set; }
        #endregion
        public GridOptions Options { get; set; }
        public string Cellurl { get; set; }
    }

    /// <summary>
    /// Member names are lower case so they match jqGrid's colModel keys when serialised.
    /// </summary>
    public class GridColumn
    {
        public string name { get; set; }
        public string index { get; set; }
        public GridAlign align { get; set; }
        public bool sortable { get; set; }
        public bool hidden { get; set; }
        public GridFormatter? formatter { get; set; }
        public string width { get; set; }
        public GridSortType? sorttype { get; set; }
        public bool search { get; set; }
        /// <summary>
        /// A public field rather than a property; it is set only by AddEditableColumn.
        /// </summary>
        public bool editable = false;
        public GridFormatOptions? formatoptions { get; set; }
    }
}
