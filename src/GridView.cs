/*
 * Extends the ASP.NET GridView with persisted sort state, an arrow image in the sorted header
 * cell, and an item-count caption in pager rows. Sort and page events update the sort expression,
 * direction and page index before the base handlers run. InitializePager captures the total record
 * count; Render uses it to put the count text into the existing pager rows or, when all records
 * fit on one page, into new rows it inserts at top and bottom. PrepareControlHierarchy finds the
 * header cell matching the current sort expression and hands it to CreateSortArrows. Both sort
 * styles ride as extra view-state slots.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
    
namespace ASPControlsExtended.Controls
{
    /// <summary>
    /// Where CreateSortArrows places the arrow image relative to the header cell's existing
    /// content.
    /// </summary>
    public enum Position
    {
        Top, Bottom, Left, Right
    }

    /// <summary>
    /// This control is an extension of GridView control and has additional featuers such as customizable sorting
    /// arrow images and user defined styles, number of items being shown, item count formatting, and etc.
    /// </summary>
    [
    AspNetHostingPermission(System.Security.Permissions.SecurityAction.Demand, 
        Level=AspNetHostingPermissionLevel.Minimal), 
    AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, 
        Level=AspNetHostingPermissionLevel.Minimal), 
    DefaultEvent("SelectedIndexChanged"), 
    Designer("System.Web.UI.Design.WebControls.GridViewDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"), 
    SupportsEventValidation, 
    ToolboxData("<{0}:GridView runat=\"server\" />"), 
    Themeable(true)
    ]
    public class GridView : System.Web.UI.WebControls.GridView
    {
        /// <summary>
        /// Stays null until the SortAscendingStyle getter first runs; while null, SaveViewState
        /// stores nothing for it and CreateSortArrows merges no style.
        /// </summary>
        private TableItemStyle _sortAscendingStyle;
        private TableItemStyle _sortDescendingStyle;
        /// <summary>
        /// Total item count of the data source across all pages, set in InitializePager and left at
        /// 0 until that runs; it is not itself kept in view state.
        /// </summary>
        private int _recordCount;
        private String _itemCountCssClass;
        /// <summary>
        /// When blank, InitialSortExpression derives a value from the columns instead.
        /// </summary>
        private string _initialSortExpression;
        /// <summary>
        /// When blank, ArrowUpImageUrl returns the arrow image embedded in the assembly.
        /// </summary>
        private string _arrowUpImageURL;
        private string _arrowDownImageURL;

        /// <summary>
        /// Gets the style attributes of the header cell that is sorted in ascending order.
        /// </summary>
        [Bindable(false)]
        public TableItemStyle SortAscendingStyle
        {
            // Creates the style on first access; if the control is already tracking view state the
            // new style must start tracking too, or changes made to it from now on would not be
            // saved.
            get
            {
                if (_sortAscendingStyle != null)
                    return _sortAscendingStyle;

                _sortAscendingStyle = new TableItemStyle();
                if (IsTrackingViewState)
                    ((IStateManager)_sortAscendingStyle).TrackViewState();

                return _sortAscendingStyle;
            }
        }

        /// <summary>
        /// Gets the style attributes of the header cell that is sorted in descending order.
        /// </summary>
        [Category("Styles"), 
        Bindable(true), 
        DefaultValue(""), 
        Description("The style applied to the header cell that is sorted in descending order.")
        ]
        public TableItemStyle SortDescendingStyle
        {
            // Same lazy creation and tracking rule as SortAscendingStyle.
            get
            {

                if (_sortDescendingStyle != null)
                    return _sortDescendingStyle;

                _sortDescendingStyle = new TableItemStyle();
                if (IsTrackingViewState)
                    ((IStateManager)_sortDescendingStyle).TrackViewState();

                return _sortDescendingStyle;
            }
        }

        /// <summary>
        /// Gets or sets the format for item count text being displayed. e.g. Showing {0} to {1} out of {2} items.
        /// </summary>
        [
        Description("Item Count Text to be displayed. e.g. Showing {0} to {1} out of {2} items. {0} = Start Index, {1} = End Index, {2} = Total Count")
        ]
        public string ItemCountText
        {
            get
            {
                // The view-state key is the control ID plus a suffix, e.g. ID "grid1" gives
                // "grid1ItemCountText". With no stored text the default depends on AllowPaging,
                // since without paging only the total ({2}) has a value.
                var value = ViewState[String.Format("{0}{1}", this.ID, "ItemCountText")];
                if (value == null)
                {
                    if (!(this.AllowPaging))
                    {
                        value = "Showing {2} items.";
                    }
                    else
                    {
                        value = "Showing {0} to {1} out of {2} items.";
                    }
                }
                return ((String)value);
            }
            set
            {
                ViewState[String.Format("{0}{1}", this.ID, "ItemCountText")] = value;
            }
        }

        /// <summary>
        /// Gets or sets CssClass for the item count text.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(true), 
        Themeable(true), 
        Description("Specify CssClass for Record Count text.")
        ]
        public string ItemCountCssClass
        {
            get
            {
                // Used as the class of the div that wraps the count text when no class is set.
                return _itemCountCssClass ?? "gridview__recordCount";
            }
            set
            {
                _itemCountCssClass = value;
            }
        }

        /// <summary>
        /// Gets or sets the field to sort by.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(""), 
        Themeable(false), 
        Description("Get or set Current Sort Expression text.")
        ]
        public String CurrentSortExpression
        {
            get
            {
                // Null, empty or whitespace-only stored values fall back to InitialSortExpression,
                // so before any sort event the grid reports itself sorted by that expression.
                String sortExpression = ViewState[String.Format("{0}{1}", this.ID, "SortExpression")] as String;
                if (sortExpression == null || sortExpression.Trim().Length == 0)
                {
                    return InitialSortExpression;
                }
                return sortExpression;
            }
            set
            {
                ViewState[String.Format("{0}{1}", this.ID, "SortExpression")] = value;
            }
        }

        /// <summary>
        /// Gets or sets the direction to sort by.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(SortDirection.Ascending), 
        Themeable(false), 
        Description("Get or set Current Sort Direction.")
        ]
        public SortDirection CurrentSortDirection
        {
            get
            {
                // Nothing stored yet means no sort event has happened, so the initial direction
                // applies.
                var value = ViewState[String.Format("{0}{1}", this.ID, "SortDirection")];
                if (value == null)
                {
                    return this.InitialSortDirection;
                }
                return ((SortDirection)value);
            }
            set
            {
                ViewState[String.Format("{0}{1}", this.ID, "SortDirection")] = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial sort expression.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(""), 
        Themeable(false), 
        Description("Get or Set Current Sort Direction.")
        ]
        public string InitialSortExpression
        {
            get
            {
                // Resolution order is the explicit value, then the first column with a non-blank
                // SortExpression, then empty. E.g. columns with sort expressions "", "Name",
                // "Date" yield "Name".
                if (!string.IsNullOrWhiteSpace(_initialSortExpression))
                    return _initialSortExpression;

                if (this.Columns.Count == 0)
                    return "";

                foreach (DataControlField field in this.Columns)
                {
                    if (!string.IsNullOrWhiteSpace(field.SortExpression))
                        return field.SortExpression;
                }

                return string.Empty;
            }
            set
            {
                _initialSortExpression = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial sort direction.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(SortDirection.Ascending), 
        Themeable(false), 
        Description("Get or Set Current Sort Direction.")
        ]
        public SortDirection InitialSortDirection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display record count text on the top or bottom. Use TopAndBottom enum of PagerSettingsPosition 
        /// property for dispaying on both the top and bottom of the pager.
        /// Record count text will not be shown if this setting is false.
        /// </summary>
        [
        Bindable(true), 
        Category("Behavior"), 
        DefaultValue(false),
        Themeable(true), 
        Description("Specify whether to show record count and number of items being shown.")
        ]
        public bool ItemCountVisible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display sort arrow picture when the column is sorted.
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(true),
        Themeable(true), 
        Description("Specify whether to show column sort arrow image.")
        ]
        public bool SortArrowVisible { get; set; }

        /// <summary>
        /// Gets or sets URL of the image shown when the column is sorted in ascending order.
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(true),
        Editor("System.Web.UI.Design.UrlEditor", typeof(System.Drawing.Design.UITypeEditor)),
        UrlProperty,
        Description("The url of the image shown when a column is sorted in ascending order.")
        ]
        public string ArrowUpImageUrl
        {
            get
            {
                // A blank URL falls back to the embedded arrow image, resolved through the page's
                // web resource URL, so Page must be set when this is read.
                if (_arrowUpImageURL == null || _arrowUpImageURL.Trim().Length == 0)
                    return Page.ClientScript.GetWebResourceUrl(this.GetType(), "ASPControlsExtended.Controls.EmbeddedResources.arrowup.png");

                return _arrowUpImageURL;
            }
            set
            {
                _arrowUpImageURL = value;
            }
        }

        /// <summary>
        /// Gets or sets URL of the image shown when the column is sorted in descending order.
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(true),
        Editor("System.Web.UI.Design.UrlEditor", typeof(System.Drawing.Design.UITypeEditor)),
        UrlProperty,
        Description("Get URL of the image shown when a column is sorted in descending order.")
        ]
        public string ArrowDownImageUrl
        {
            get
            {
                // Same fallback as ArrowUpImageUrl, using the embedded down-arrow image.
                if (_arrowDownImageURL == null || _arrowDownImageURL.Trim().Length == 0)
                    return Page.ClientScript.GetWebResourceUrl(this.GetType(), "ASPControlsExtended.Controls.EmbeddedResources.arrowdown.png");

                return _arrowDownImageURL;
            }
            set
            {
                _arrowDownImageURL = value;
            }
        }
        
        /// <summary>
        /// Specify the location of the sort arrow.
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(Position.Bottom),
        Description("Specify the location of the sort arrow.")
        ]
        public Position ArrowPosition { get; set; }

        /// <summary>
        /// Sorting the same expression again flips the direction; a new expression starts
        /// ascending. Because the comparison uses CurrentSortExpression, the first click on the
        /// initial sort column toggles it: e.g. InitialSortExpression "Name", nothing stored,
        /// clicking Name gives Descending. The expression is stored last so the comparison sees the
        /// previous value.
        /// </summary>
        private void SetSortProperties(string newSortExpression)
        {
            if (CurrentSortExpression == newSortExpression)
            {
                if (CurrentSortDirection == SortDirection.Ascending)
                {
                    CurrentSortDirection = SortDirection.Descending;
                }
                else
                {
                    CurrentSortDirection = SortDirection.Ascending;
                }
            }
            else
            {
                CurrentSortDirection = SortDirection.Ascending;
            }
            CurrentSortExpression = newSortExpression;
        }

        #region "Render"

        //Goes through controls tree and add sort arrow images when header row is already created.
        protected override void PrepareControlHierarchy()
        {
            // The base call builds the rows and cells first, so the header cell exists to be
            // modified.
            base.PrepareControlHierarchy();
            if (!HasControls())
                return;

            // The grid's first child control is the table that holds all rows.
            Table table = Controls[0] as Table;
            if ((table == null) || (table.Rows.Count == 0))
                return;

            // No arrow when arrows are turned off, when there is neither a current nor an initial
            // sort expression, or when the header is hidden.
            if (!(SortArrowVisible) || string.IsNullOrWhiteSpace(this.CurrentSortExpression) || !(this.ShowHeader))
                return;

            // A top pager row can precede the header, so the second row is tried when the first is
            // not the header.
            GridViewRow headerRow = table.Rows[0] as GridViewRow;
            if ((headerRow.RowType != DataControlRowType.Header) && (table.Rows.Count > 1))
            {
                headerRow = table.Rows[1] as GridViewRow;
            }

            // If neither of the first two rows is the header, no cell is marked.
            if (headerRow.RowType != DataControlRowType.Header)
                return;

            // Only the first cell whose field's sort expression equals the current one gets the
            // arrow.
            foreach (TableCell cell in headerRow.Cells)
            {
                DataControlFieldCell fieldCell = cell as DataControlFieldCell;
                if (fieldCell != null)
                {
                    DataControlField field = fieldCell.ContainingField;
                    if ((field != null) && (field.SortExpression == this.CurrentSortExpression))
                    {
                        CreateSortArrows(cell);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// When the cell holds no nested table, as with cells made by AddPagerRow, the text is
        /// wrapped in a new one-row table. Otherwise it is inserted as the first cell of the nested
        /// table's first row, ahead of that row's existing cells.
        /// </summary>
        private void AddRecordCountText(TableCell cell)
        {
            if (cell == null)
                return;

            Literal countText = new Literal();
            countText.Text = GetRecordCountText();

            Table table = ((cell.Controls != null) && cell.Controls.Count > 0) ? cell.Controls[0] as Table : null;
            if (table == null)
            {
                table = new Table();
                TableRow row = new TableRow();
                TableCell col = new TableCell();
                col.Controls.Add(countText);
                row.Controls.Add(col);
                table.Controls.Add(row);
                cell.Controls.Add(table);
                return;
            }

            TableRow firstRow = table.Rows[0];
            if (firstRow == null)
                return;

            TableCell countCell = new TableCell();
            countCell.Controls.Add(countText);
            firstRow.Controls.AddAt(0, countCell);
        }

        /// <summary>
        /// Placeholders are replaced by plain string replacement, not string.Format, so other
        /// braces in ItemCountText stay as written. Paged example: PageIndex 2, PageSize 10, 25
        /// records, PageCount 3 gives start 21 and, on the last page, end 25: "Showing 21 to 25 out
        /// of 25 items." On page 0 the end is 1 + 10 - 1 = 10. Unpaged, {0} and {1} become empty
        /// and {2} is the number of rendered rows.
        /// </summary>
        private string GetRecordCountText()
        {
            string countText = "";
            
            if (AllowPaging)
            {
                int startInd = this.PageIndex * this.PageSize + 1;
                int endInd = (this.PageIndex == this.PageCount - 1) ? _recordCount : startInd + this.PageSize - 1;
                countText = ItemCountText.Replace("{0}", startInd.ToString()).Replace("{1}", endInd.ToString()).Replace("{2}", _recordCount.ToString());
            }
            else
            {
                countText = ItemCountText.Replace("{0}", "").Replace("{1}", "").Replace("{2}", Rows.Count.ToString());
            }
            return string.Format("<div class='{1}'>{0}</div>", countText, ItemCountCssClass);
        }

        #endregion

        /// <summary>
        /// Returns to the first page and clears the selection before storing the new sort, so
        /// handlers of the base event already see the updated CurrentSortExpression and
        /// CurrentSortDirection.
        /// </summary>
        protected override void OnSorting(GridViewSortEventArgs e)
        {
            PageIndex = 0;
            SelectedIndex = -1;
            SetSortProperties(e.SortExpression);

            base.OnSorting(e);
        }

        /// <summary>
        /// The new page index is applied before handlers run; the selection is cleared because row
        /// indexes refer to the old page.
        /// </summary>
        protected override void OnPageIndexChanging(GridViewPageEventArgs e)
        {
            PageIndex = e.NewPageIndex;
            SelectedIndex = -1;
            base.OnPageIndexChanging(e);
        }

        protected override void InitializePager(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
        {
            base.InitializePager(row, columnSpan, pagedDataSource);
            // DataSourceCount is the count across all pages, used by GetRecordCountText and by
            // Render's pager test.
            _recordCount = pagedDataSource.DataSourceCount;
        }

        /// <summary>
        /// The count text is added here, after the control tree is complete, and only when
        /// ItemCountVisible is set.
        /// </summary>
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            if (!(this.ItemCountVisible))
            {
                base.Render(writer);
                return;
            }

            Table table = (Controls.Count > 0) ? Controls[0] as Table : null;
            if ((table == null) || (table.Rows.Count == 0))
            {
                base.Render(writer);
                return;
            }
            // The base grid made pager rows only if the records exceed one page. E.g. 25 records
            // with PageSize 10 puts the text into the existing pager rows; 8 records leads to new
            // rows being added.
            bool showPager = _recordCount > PageSize;

            if (showPager)
            {
                // Top and bottom pager rows are expected at the first and last table rows;
                // AddRecordCountTextToPagerRow checks the row type before writing.
                if (PagerSettings.Position == PagerPosition.Top || PagerSettings.Position == PagerPosition.TopAndBottom)
                    AddRecordCountTextToPagerRow(table, 0);

                if (PagerSettings.Position == PagerPosition.Bottom || PagerSettings.Position == PagerPosition.TopAndBottom)
                {
                    AddRecordCountTextToPagerRow(table, table.Rows.Count - 1);
                }
            }
            else
            {
                // These rows go at both top and bottom whatever PagerSettings.Position says.
                AddPagerRow(table, PagerPosition.Top);
                AddPagerRow(table, PagerPosition.Bottom);
            }

            base.Render(writer);
        }

        /// <summary>
        /// Builds a pager-typed row with -1 item and data indexes, as it is bound to no data item;
        /// its single cell spans Columns.Count, which counts declared fields only.
        /// </summary>
        private void AddPagerRow(Table table, PagerPosition pagerPosition)
        {
            GridViewRow newPagerRow = new GridViewRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
            TableCell cell = new TableCell();
            cell.ColumnSpan = this.Columns.Count;
            AddRecordCountText(cell);
            newPagerRow.Cells.Add(cell);

            if (pagerPosition == PagerPosition.Top)
            {
                table.Rows.AddAt(0, newPagerRow);
            }
            else
            {
                table.Rows.Add(newPagerRow);
            }

        }

        /// <summary>
        /// Writes into the row's first cell only if the row at that index is a pager row.
        /// </summary>
        private void AddRecordCountTextToPagerRow(Table table, int rowIndex)
        {
            GridViewRow pagerRow = table.Rows[rowIndex] as GridViewRow;
            if ((pagerRow != null) && (pagerRow.RowType == DataControlRowType.Pager))
            {
                AddRecordCountText(pagerRow.Cells[0]);
            }
        }

        /// <summary>
        /// With AllowSorting the header cell already holds its sort link as a control, so pieces
        /// are placed around existing controls. Without it the header text is the cell's Text,
        /// which a TableCell stops rendering once it has child controls, so the text is copied into
        /// a Literal placed among the new pieces.
        /// </summary>
        protected virtual void CreateSortArrows(TableCell sortedCell)
        {
            var imageId = string.Concat(this.ID, "_image");
            // The fixed ID keeps a second run on the same cell from adding another image.
            if (sortedCell.FindControl(imageId) != null)
                return;

            TableItemStyle imageSortStyle = null;
            using (Image sortImage = new Image())
            {
                sortImage.ID = imageId;
                if (this.CurrentSortDirection == SortDirection.Ascending)
                {
                    sortImage.ImageUrl = ArrowUpImageUrl;
                    // Reads the fields, not the properties, so no style is created here; an unset
                    // style stays null and is skipped at the end.
                    imageSortStyle = this._sortAscendingStyle;
                    sortImage.AlternateText = "Ascending";
                }
                else
                {
                    sortImage.ImageUrl = ArrowDownImageUrl;
                    imageSortStyle = this._sortDescendingStyle;
                    sortImage.AlternateText = "Descending";
                }
                sortImage.BorderStyle = BorderStyle.None;

                Literal literal = new Literal();
                literal.Text = "<br />";
                var text = string.Empty;

                switch (this.ArrowPosition)
                {
                    // Header content first, then a line break, then the image; without sorting the
                    // copied text, break and image go to positions 0, 1 and 2.
                    case Position.Bottom:
                        sortImage.Style.Add(HtmlTextWriterStyle.MarginTop, "2px");
                        if (this.AllowSorting)
                        {
                            sortedCell.Controls.AddAt(sortedCell.Controls.Count, literal);
                            sortedCell.Controls.AddAt(sortedCell.Controls.Count, sortImage);
                        }
                        else
                        {
                            text = sortedCell.Text;
                            using (literal = new Literal())
                            {
                                literal.Text = text;
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "<br >";
                                sortedCell.Controls.AddAt(1, literal);
                                sortedCell.Controls.AddAt(2, sortImage);
                            }
                        }
                        break;
                    // Wraps the cell in a one-row, two-cell layout table with the image in the
                    // first cell and the header in the second. Each insert is at index 0, so
                    // pieces are added in reverse; the final order is opening table, image, cell
                    // separator, header, closing table.
                    case Position.Left:
                        sortImage.Style.Add(HtmlTextWriterStyle.MarginRight, "2px");
                        if (this.AllowSorting)
                        {
                            using (literal = new Literal())
                            {
                                literal.Text = "</td><td>";
                                sortedCell.Controls.AddAt(0, literal);
                                sortedCell.Controls.AddAt(0, sortImage);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>";
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "</td></tr></table>";
                                sortedCell.Controls.AddAt(sortedCell.Controls.Count, literal);
                            }
                        }
                        else
                        {
                            text = sortedCell.Text;
                            using (literal = new Literal())
                            {
                                literal.Text = "</td></tr></table>";
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal= new Literal())
                            {
                               literal.Text = text;
                               sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "</td><td>";
                                sortedCell.Controls.AddAt(0, literal);
                                sortedCell.Controls.AddAt(0, sortImage);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>";
                                sortedCell.Controls.AddAt(0, literal);
                            } 
                        }
                        break;
                    // Mirror of Left: the final order is opening table, header, cell separator,
                    // image, closing table. Without sorting, index-0 inserts again run in reverse
                    // order.
                    case Position.Right:
                        sortImage.Style.Add(HtmlTextWriterStyle.MarginLeft, "2px");
                        if (this.AllowSorting)
                        {
                            using (literal = new Literal())
                            {
                                literal.Text = "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>";
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "</td><td>";
                                sortedCell.Controls.AddAt(sortedCell.Controls.Count, literal);
                                sortedCell.Controls.AddAt(sortedCell.Controls.Count, sortImage);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "</td></tr></table>";
                                sortedCell.Controls.AddAt(sortedCell.Controls.Count, literal);
                            }
                        }
                        else
                        {
                            text = sortedCell.Text;
                            using (literal = new Literal())
                            {
                                literal.Text = "</td></tr></table>";
                                sortedCell.Controls.AddAt(0, literal);
                                sortedCell.Controls.AddAt(0, sortImage);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "</td><td>";
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = text;
                                sortedCell.Controls.AddAt(0, literal);
                            }
                            using (literal = new Literal())
                            {
                                literal.Text = "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>";
                                sortedCell.Controls.AddAt(0, literal);
                            } 
                        }
                        break;
                    // Image, then line break, then the header; existing controls or the copied
                    // text move after the two new pieces.
                    case Position.Top:
                        sortImage.Style.Add(HtmlTextWriterStyle.MarginBottom, "2px");
                        if (this.AllowSorting)
                        {
                            sortedCell.Controls.AddAt(0, sortImage);
                            sortedCell.Controls.AddAt(1, literal);
                        }
                        else
                        {
                            text = sortedCell.Text;
                            sortedCell.Controls.AddAt(0, sortImage);
                            sortedCell.Controls.AddAt(1, literal);
                            using (literal = new Literal())
                            {
                                literal.Text = text;
                                sortedCell.Controls.AddAt(2, literal);
                            }
                        }
                        break;
                }

                // The style is merged into the whole header cell, not the image; MergeStyle leaves
                // properties the cell already set unchanged.
                if (imageSortStyle != null)
                    sortedCell.MergeStyle(imageSortStyle);
            }
        }

        #region "Save and Load View State"

        /// <summary>
        /// Slot 0 holds the base state, slots 1 and 2 the ascending and descending styles, each
        /// null when that style was never created.
        /// </summary>
        protected override object SaveViewState()
        {
            object[] styles = new object[3];

            styles[0] = base.SaveViewState();

            if (_sortAscendingStyle != null)
                styles[1] = ((IStateManager)_sortAscendingStyle).SaveViewState();

            if (_sortDescendingStyle != null)
                styles[2] = ((IStateManager)_sortDescendingStyle).SaveViewState();

            return styles;
        }

        /// <summary>
        /// Expects the three-slot array from SaveViewState. Reading the style properties creates
        /// the styles as needed so their saved state has an object to load into.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            object[] styles = (object[])savedState;

            base.LoadViewState(styles[0]);

            if (styles[1] != null)
                ((IStateManager)this.SortAscendingStyle).LoadViewState(styles[1]);

            if (styles[2] != null)
                ((IStateManager)this.SortDescendingStyle).LoadViewState(styles[2]);
        }

        /// <summary>
        /// Styles created before tracking starts begin tracking here; ones created later start in
        /// their getters.
        /// </summary>
        protected override void TrackViewState()
        {
            base.TrackViewState();

            if (_sortAscendingStyle != null)
                ((IStateManager)_sortAscendingStyle).TrackViewState();

            if (_sortDescendingStyle != null)
                ((IStateManager)_sortDescendingStyle).TrackViewState();
        }

        #endregion
    }
}
