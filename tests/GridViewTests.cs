/*
 * Tests the extended GridView the way a page uses it, from bound data through sort and page
 * postbacks to rendered HTML. The constructor places a two-column grid in a form on a page. The
 * helpers bind a generated list, raise postback arguments directly, and pull header cells out of
 * the rendered markup with regular expressions. The item list is built on the first Bind and then
 * reused, so the Sorting and PageIndexChanging handlers rebind the same rows. Each test sets grid
 * properties before calling Bind, and asserts either on state properties or on rendered text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ASPControlsExtended.Controls;
using Xunit;
using GridView = ASPControlsExtended.Controls.GridView;

namespace ASPControlsExtended.Tests
{
    /// <summary>
    /// One row of the data that the test grids show.
    /// </summary>
    public class Item
    {
        /// <summary>Gets or sets the name column.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the price column.</summary>
        public int Price { get; set; }
    }

    /// <summary>
    /// Drives the GridView as a page does: placed in an HtmlForm on a Page, bound to a list,
    /// sorted and paged through its postback events, and rendered.
    /// </summary>
    public class GridViewTests
    {
        /// <summary>
        /// These are the names registered as web resources in the assembly; the sort arrow tests
        /// expect them when no arrow URL is set.
        /// </summary>
        private const string ArrowUpResource = "ASPControlsExtended.Controls.EmbeddedResources.arrowup.png";
        private const string ArrowDownResource = "ASPControlsExtended.Controls.EmbeddedResources.arrowdown.png";

        private readonly Page page = new Page();
        private readonly HtmlForm form = new HtmlForm();
        private readonly GridView grid = new GridView();
        /// <summary>
        /// Stays null until the first Bind, which fixes the row count; later binds reuse the same
        /// list and ignore their count argument.
        /// </summary>
        private List<Item> items;

        public GridViewTests()
        {
            // Turned off so that postback arguments raised straight from a test, which were never
            // registered during a render, are accepted.
            this.page.EnableEventValidation = false;
            this.page.Controls.Add(this.form);
            this.grid.ID = "grid";
            // Fixed columns keep the header order Name then Price, which the tests rely on when
            // they index cells[0] and cells[1].
            this.grid.AutoGenerateColumns = false;
            this.grid.Columns.Add(new BoundField { DataField = "Name", HeaderText = "Name", SortExpression = "Name" });
            this.grid.Columns.Add(new BoundField { DataField = "Price", HeaderText = "Price", SortExpression = "Price" });
            this.form.Controls.Add(this.grid);
            // Rebinding in these handlers makes the next render show rows for the new sort or
            // page.
            this.grid.Sorting += (sender, e) => this.Bind();
            this.grid.PageIndexChanging += (sender, e) => this.Bind();
        }

        #region "Helpers"

        /// <summary>
        /// With the default count of 5 the rows are a..e, priced 10 down to 6. Prices fall as names
        /// rise, so the two columns sort the rows in opposite orders.
        /// </summary>
        private void Bind(int count = 5)
        {
            if (this.items == null)
            {
                this.items = Enumerable.Range(0, count)
                    .Select(i => new Item { Name = ((char)('a' + i)).ToString(), Price = 10 - i })
                    .ToList();
            }
            this.grid.DataSource = this.items;
            this.grid.DataBind();
        }

        /// <summary>
        /// Only the form is rendered, because a GridView has to render inside a server form.
        /// </summary>
        private string Render()
        {
            var writer = new StringWriter();
            this.form.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }

        /// <summary>
        /// Arguments take the grid's postback form, such as "Sort$Price" or "Page$2"; the page
        /// number is one-based, so "Page$2" leads to PageIndex 1.
        /// </summary>
        private void PostBack(string argument)
        {
            ((IPostBackEventHandler)this.grid).RaisePostBackEvent(argument);
        }

        /// <summary>
        /// Renders afresh on each call. The lazy match with Singleline takes each th element
        /// separately, even when a cell spans several lines.
        /// </summary>
        private string[] HeaderCells()
        {
            return Regex.Matches(this.Render(), "<th[^>]*>.*?</th>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// The rendered src attribute HTML-encodes the ampersands in the resource URL's query
        /// string, so the expected value is encoded the same way.
        /// </summary>
        private string ResourceUrl(string name)
        {
            return this.page.ClientScript.GetWebResourceUrl(typeof(GridView), name).Replace("&", "&amp;");
        }

        /// <summary>
        /// The view state and init methods are protected on Control, so they are found by
        /// reflection on that type; Invoke still dispatches to the grid's overrides.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            return typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        #endregion

        /// <summary>Sort postbacks flip or restart the direction and reset page and selection.</summary>
        [Fact]
        public void SortByHeader()
        {
            this.grid.AllowSorting = true;
            this.grid.AllowPaging = true;
            this.grid.PageSize = 2;
            this.Bind();
            // Before any initial expression is set, the current sort falls back to the first
            // sortable column, Name.
            Assert.Equal("Name", this.grid.CurrentSortExpression);
            this.grid.InitialSortExpression = "Price";
            Assert.Equal("Price", this.grid.CurrentSortExpression);
            Assert.Equal(SortDirection.Ascending, this.grid.CurrentSortDirection);

            // Sorting again by the current expression flips the direction from Ascending to
            // Descending.
            this.PostBack("Sort$Price");
            Assert.Equal(SortDirection.Descending, this.grid.CurrentSortDirection);

            this.grid.PageIndex = 1;
            this.grid.SelectedIndex = 0;
            // A different expression starts again at Ascending, returns to page 0 and clears the
            // selection.
            this.PostBack("Sort$Name");
            Assert.Equal("Name", this.grid.CurrentSortExpression);
            Assert.Equal(SortDirection.Ascending, this.grid.CurrentSortDirection);
            Assert.Equal(0, this.grid.PageIndex);
            Assert.Equal(-1, this.grid.SelectedIndex);

            this.PostBack("Sort$Name");
            Assert.Equal(SortDirection.Descending, this.grid.CurrentSortDirection);
            this.PostBack("Sort$Name");
            Assert.Equal(SortDirection.Ascending, this.grid.CurrentSortDirection);
        }

        /// <summary>The arrow sits where ArrowPosition says, around the link or the plain header text.</summary>
        [Theory]
        [InlineData(Position.Top, true, "[img]<br />[Name]")]
        [InlineData(Position.Bottom, true, "[Name]<br />[img]")]
        [InlineData(Position.Left, true, "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>[img]</td><td>[Name]</td></tr></table>")]
        [InlineData(Position.Right, true, "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>[Name]</td><td>[img]</td></tr></table>")]
        [InlineData(Position.Top, false, "[img]<br />Name")]
        [InlineData(Position.Bottom, false, "Name<br >[img]")]
        [InlineData(Position.Left, false, "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>[img]</td><td>Name</td></tr></table>")]
        [InlineData(Position.Right, false, "<table class='SortedCell' cellpadding='0' cellspacing='0'><tr><td>Name</td><td>[img]</td></tr></table>")]
        public void SortArrowLayout(Position position, bool allowSorting, string expected)
        {
            this.grid.SortArrowVisible = true;
            this.grid.AllowSorting = allowSorting;
            this.grid.ArrowPosition = position;
            this.Bind();

            // The th tag is stripped, and the image and any sort link are replaced by
            // placeholders, so only the layout around the arrow is compared.
            string cell = this.HeaderCells()[0];
            cell = Regex.Replace(cell, "^<th[^>]*>|</th>$", "");
            cell = Regex.Replace(cell, "<img [^>]*/>", "[img]");
            cell = Regex.Replace(cell, "<a [^>]*>(\\w+)</a>", "[$1]");
            Assert.Equal(expected, cell);
        }

        /// <summary>Only the sorted header gets the arrow, its alt text, its URL and the sort style.</summary>
        [Fact]
        public void SortArrow()
        {
            this.grid.AllowSorting = true;
            this.grid.SortArrowVisible = true;
            this.grid.SortAscendingStyle.BackColor = Color.Yellow;
            this.grid.SortDescendingStyle.CssClass = "sortedDown";
            this.Bind();

            // The initial sort is Name ascending, so only the first header carries the up arrow
            // and the ascending style.
            string[] cells = this.HeaderCells();
            Assert.Contains("alt=\"Ascending\"", cells[0]);
            Assert.Contains("src=\"" + this.ResourceUrl(ArrowUpResource) + "\"", cells[0]);
            Assert.Contains("background-color:Yellow", cells[0]);
            Assert.DoesNotContain("<img", cells[1]);

            // The first postback switches to Price ascending and the second flips it to
            // Descending.
            this.PostBack("Sort$Price");
            this.PostBack("Sort$Price");
            cells = this.HeaderCells();
            Assert.DoesNotContain("<img", cells[0]);
            Assert.Contains("alt=\"Descending\"", cells[1]);
            Assert.Contains("src=\"" + this.ResourceUrl(ArrowDownResource) + "\"", cells[1]);
            Assert.Contains("class=\"sortedDown\"", cells[1]);
            Assert.DoesNotContain("Yellow", cells[1]);

            this.grid.ArrowUpImageUrl = "up.gif";
            this.grid.ArrowDownImageUrl = "down.gif";
            // Rebinding keeps Price descending, so the custom down URL is used; the next postback
            // flips the sort to the up URL.
            this.Bind();
            Assert.Contains("src=\"down.gif\"", this.HeaderCells()[1]);
            this.PostBack("Sort$Price");
            Assert.Contains("src=\"up.gif\"", this.HeaderCells()[1]);

            this.grid.SortArrowVisible = false;
            this.Bind();
            Assert.DoesNotContain("<img", this.Render());
        }

        /// <summary>A page postback moves to that page and clears the selection.</summary>
        [Fact]
        public void Paging()
        {
            this.grid.AllowPaging = true;
            this.grid.PageSize = 2;
            this.Bind();
            this.grid.SelectedIndex = 1;

            // With a page size of 2, page index 1 holds rows c and d.
            this.PostBack("Page$2");
            Assert.Equal(1, this.grid.PageIndex);
            Assert.Equal(-1, this.grid.SelectedIndex);
            Assert.Contains("<td>c</td>", this.Render());
            Assert.DoesNotContain("<td>a</td>", this.Render());
        }

        /// <summary>With a pager the count text goes only into the pager row, before the page links; an unbound grid shows none.</summary>
        [Fact]
        public void ItemCountInPagerRow()
        {
            this.grid.ItemCountVisible = true;
            this.grid.AllowPaging = true;
            this.grid.PageSize = 2;
            // An unbound grid has no rows to count, so no count text is rendered.
            Assert.DoesNotContain("recordCount", this.Render());
            this.Bind();
            string html = this.Render();
            // The first page shows rows 1 to 2 of 5. The count sits in the cell just before the
            // page links, where the current page 1 is a plain span.
            Assert.Contains("<div class='gridview__recordCount'>Showing 1 to 2 out of 5 items.</div></td><td><span>1</span>", html);
            // First and last positions being equal proves the count text appears just once.
            Assert.Equal(html.IndexOf("recordCount"), html.LastIndexOf("recordCount"));

            this.PostBack("Page$3");
            // Page 3 holds only the fifth row. Its pager starts with a link, because the earlier
            // pages are linkable.
            Assert.Contains(">Showing 5 to 5 out of 5 items.</div></td><td><a", this.Render());
        }

        /// <summary>With no pager the count text goes into rows added above the header and below the data.</summary>
        [Theory]
        [InlineData(false, null, "<div class='gridview__recordCount'>Showing 3 items.</div>")]
        [InlineData(true, null, "<div class='gridview__recordCount'>Showing 1 to 3 out of 3 items.</div>")]
        [InlineData(false, "{2} rows", "<div class='count'>3 rows</div>")]
        public void ItemCountInAddedRows(bool allowPaging, string text, string expected)
        {
            this.grid.ItemCountVisible = true;
            this.grid.AllowPaging = allowPaging;
            // In the custom text, {2} stands for the total row count, so "{2} rows" renders as "3
            // rows"; the custom class takes the place of gridview__recordCount.
            if (text != null)
            {
                this.grid.ItemCountText = text;
                this.grid.ItemCountCssClass = "count";
            }
            // Three rows fit on one page at the default page size, so there is no pager even when
            // paging is on, and the count goes into the added rows.
            this.Bind(3);
            string html = this.Render();
            // The first occurrence must come before the header and the last must come after the
            // final data row, which shows the text sits both above and below.
            Assert.True(html.IndexOf(expected) < html.IndexOf("<th"));
            Assert.True(html.LastIndexOf(expected) > html.IndexOf("<td>c</td>"));
        }

        /// <summary>Sort state and sort styles come back from view state on a postback.</summary>
        [Fact]
        public void ViewStateRoundTrip()
        {
            // Tracking has to start before the changes, so they are recorded and written out by
            // SaveViewState.
            Call(this.grid, "TrackViewState");
            this.grid.AllowSorting = true;
            this.Bind();
            this.PostBack("Sort$Price");
            this.PostBack("Sort$Price");
            this.grid.SortAscendingStyle.BackColor = Color.Yellow;
            this.grid.SortDescendingStyle.CssClass = "sortedDown";
            object state = Call(this.grid, "SaveViewState");

            // A fresh grid with the same ID stands in for the control as it is rebuilt on the next
            // request.
            var restored = new GridView { ID = "grid" };
            Call(restored, "LoadViewState", state);
            Assert.Equal("Price", restored.CurrentSortExpression);
            Assert.Equal(SortDirection.Descending, restored.CurrentSortDirection);
            Assert.Equal(Color.Yellow, restored.SortAscendingStyle.BackColor);
            Assert.Equal("sortedDown", restored.SortDescendingStyle.CssClass);
        }

        /// <summary>The assembly holds both arrow images as web resources under the names the grid asks for.</summary>
        [Fact]
        public void EmbeddedArrows()
        {
            Assembly assembly = typeof(GridView).Assembly;
            // Maps each declared web resource name to its content type, so a missing attribute
            // shows up as a lookup failure.
            var webResources = assembly.GetCustomAttributes<WebResourceAttribute>().ToDictionary(a => a.WebResource, a => a.ContentType);
            foreach (string name in new[] { ArrowUpResource, ArrowDownResource })
            {
                Assert.Equal("image/png", webResources[name]);
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    var signature = new byte[8];
                    stream.Read(signature, 0, 8);
                    // These eight bytes are the standard PNG file signature, so each embedded
                    // image must be an actual PNG.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, signature);
                }
            }
        }
    }
}
