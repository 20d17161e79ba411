using System.Runtime.CompilerServices;
using System.Web.UI;

// The sort arrow images that GridView falls back to when no arrow URL is set.
[assembly: WebResource("ASPControlsExtended.Controls.EmbeddedResources.arrowup.png", "image/png")]
[assembly: WebResource("ASPControlsExtended.Controls.EmbeddedResources.arrowdown.png", "image/png")]

[assembly: InternalsVisibleTo("ASPControlsExtended.Tests")]
