namespace TwitterWebPart.TwitterWebPart
{
    using System.Web.UI;
    using System.Web.UI.WebControls.WebParts;

    /// <summary>
    /// The web part, which loads the TwitterWebPartUserControl user control.
    /// </summary>
    public class TwitterWebPart : WebPart
    {
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/TwitterWebPart/TwitterWebPart/TwitterWebPartUserControl.ascx";

        protected override void CreateChildControls()
        {
            Control control = Page.LoadControl(_ascxPath);
            Controls.Add(control);
        }
    }
}
