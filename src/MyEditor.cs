/*
 * Supplies the editor part for the welcome web part. It renders a fixed block of HTML with a
 * caption, a version note and a details link, and offers no settings, so syncing does nothing and
 * ApplyChanges always reports success.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;

namespace AlnoNor
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("AE Welcome Web Part<br>&copy; 2021 <a href='http://www.torvatec.com/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.0.19</span>");
            writer.Write("&nbsp;<a href='http://www.torvatec.com/apps/page.asp?Q=5834' target=_blank>(Details..)</a>");
        }

        public override void SyncChanges()
        {
            // nop
        }

        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
