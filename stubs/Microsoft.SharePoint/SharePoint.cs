// Stand-in for SharePoint, the host that loads the part: only what TelvoZo.cs calls.
// There is no sign-in here: the current user's name is the host site's appSettings "SPUserName".
using System.Configuration;
using System.Web.UI;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        public string Name { get; set; }
    }

    public class SPWeb
    {
        public SPUser CurrentUser
        {
            get { return new SPUser { Name = ConfigurationManager.AppSettings["SPUserName"] }; }
        }
    }

    public class SPContext
    {
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(); }
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class CssLink : Control
    {
        public string DefaultUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, DefaultUrl);
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }
}
