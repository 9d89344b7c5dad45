// Plain stand-in for SharePoint Server's web part zone (Microsoft.SharePoint.WebPartPages), which can't
// be had here: a control whose children are web parts, each rendered in its frame, and in edit mode
// (?ToolPaneView=2, the tool pane open) followed by its editor parts.
// Mono's System.Web has no WebPartManager, WebPart.RenderControl fails under it (WebPart.Direction is not
// implemented) and its WebPart has no CreateEditorParts: the zone writes the frame itself and calls the
// part's RenderContents and CreateEditorParts by reflection.
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
        private static readonly MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        protected override void Render(HtmlTextWriter writer)
        {
            bool editMode = Page.Request.QueryString["ToolPaneView"] == "2";
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                writer.AddAttribute(HtmlTextWriterAttribute.Id, part.ClientID);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, part.CssClass);
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                renderContents.Invoke(part, new object[] { writer });
                writer.RenderEndTag();
                if (!editMode)
                    continue;
                foreach (EditorPart editor in (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null))
                {
                    // an EditorPart outside an editor zone throws in PreRender under Mono: render it without adding it to the page
                    editor.SyncChanges();
                    editor.RenderControl(writer);
                }
            }
        }
    }
}
