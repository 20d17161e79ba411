/*
 * Registers embedded assembly resources with the page that hosts a control: a script include
 * through the page's client script manager, and a stylesheet link added as a literal to the page
 * header. Each kind is added at most once per page, keyed by a fixed name or ID.
 */
using System.Web.UI;

namespace ASPControlsExtended.Controls
{
    internal class EmbedResource
    {
        private EmbedResource()
        {

        }

        public static void EmbedScript(Control control, string scriptResourceName)
        {
            // Skipped when the control is not on a page, or when any script is already registered
            // under the shared key, so a later call with a different resource name adds nothing.
            if ((control.Page != null) && 
                !control.Page.ClientScript.IsClientScriptIncludeRegistered("ControlLibraryScript"))
            {
                control.Page.ClientScript.RegisterClientScriptInclude("ControlLibraryScript", control.Page.ClientScript.GetWebResourceUrl(control.GetType(), scriptResourceName));
            }
        }

        public static void EmbedCSS(Control control, string cssResourceName)
        {

            bool linkExists = false;
            foreach (Control c in control.Page.Header.Controls)
            {
                // The literal's ID is the marker for an earlier call, whatever resource name that
                // call used.
                if (c.ID == "CssClassLiteral")
                {
                    linkExists = true;
                    break;
                }
            }

            if (linkExists)
                return;

            const string linkFormat = "<link href='{0}' rel='stylesheet' type='text/css' />";
            var link = control.Page.ClientScript.GetWebResourceUrl(control.GetType(), cssResourceName);

            var cssLiteral = new LiteralControl(string.Format(linkFormat, link));
            cssLiteral.ID = "CssClassLiteral";
            control.Page.Header.Controls.Add(cssLiteral);
        }

    }
}
