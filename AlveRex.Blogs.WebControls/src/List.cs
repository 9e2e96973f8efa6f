#region Imports

using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Xsl;

#endregion NameSpaces

namespace AlveRex.Blogs.WebControls
{
    /// <summary>
    /// Base of the web controls that build an XML document of rows; it renders the document
    /// through the control's own XSL view, shipped in this assembly under the control's class name.
    /// </summary>
    public abstract class List : WebControl
    {
        private string listName = string.Empty;

        [Bindable(true)]
        [Category("List Setting")]
        [DefaultValue("")]
        public string ListName
        {
            get { return listName; }
            set { listName = value; }
        }

        protected abstract XmlDocument BuildDocument();

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            XslCompiledTransform view = new XslCompiledTransform();
            using (XmlReader reader = XmlReader.Create(typeof(List).Assembly.GetManifestResourceStream(GetType().Name + ".xsl")))
            {
                view.Load(reader, XsltSettings.Default, null);
            }
            using (XmlWriter output = XmlWriter.Create(writer, view.OutputSettings))
            {
                view.Transform(BuildDocument(), null, output, null);
            }
        }
    }
}
