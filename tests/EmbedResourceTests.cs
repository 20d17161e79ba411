using System;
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
    /// Links embedded scripts and stylesheets into a page through a grid placed on it.
    /// </summary>
    public class EmbedResourceTests
    {
        private readonly Page page = new Page();
        private readonly HtmlHead head = new HtmlHead();
        private readonly HtmlForm form = new HtmlForm();
        private readonly GridView grid = new GridView();

        public EmbedResourceTests()
        {
            this.page.Controls.Add(this.head);
            this.page.Controls.Add(this.form);
            this.form.Controls.Add(this.grid);
            // Init of the head control is what sets Page.Header in a running page.
            typeof(Control).GetMethod("OnInit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.head, new object[] { EventArgs.Empty });
        }

        /// <summary>One script include is registered per page; a control with no page is skipped.</summary>
        [Fact]
        public void EmbedScript()
        {
            EmbedResource.EmbedScript(new Literal(), "first.js");
            EmbedResource.EmbedScript(this.grid, "first.js");
            EmbedResource.EmbedScript(this.grid, "second.js");

            var writer = new StringWriter();
            this.form.RenderControl(new HtmlTextWriter(writer));
            string url = this.page.ClientScript.GetWebResourceUrl(typeof(GridView), "first.js");
            var includes = Regex.Matches(writer.ToString(), "<script [^>]*src=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { url }, includes);
        }

        /// <summary>The stylesheet link goes into the page header once.</summary>
        [Fact]
        public void EmbedCSS()
        {
            EmbedResource.EmbedCSS(this.grid, "first.css");
            EmbedResource.EmbedCSS(this.grid, "second.css");

            string url = this.page.ClientScript.GetWebResourceUrl(typeof(GridView), "first.css");
            var link = Assert.Single(this.page.Header.Controls.OfType<LiteralControl>());
            Assert.Equal("<link href='" + url + "' rel='stylesheet' type='text/css' />", link.Text);
        }
    }
}
