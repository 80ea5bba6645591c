<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // Example host page doing SharePoint's part. The zone stands in for SharePoint's web part zone: Mono's WebPart
    // can't render itself, so the zone takes the controls that the part creates into itself.
    class Zone : Control, INamingContainer
    {
        protected override void OnInit(EventArgs e)
        {
            WebPart part = new TwitterWebPart.TwitterWebPart.TwitterWebPart();
            Controls.Add(part);
            part.FindControl("none"); // makes the part create its children
            foreach (Control control in ((Control)part).Controls.Cast<Control>().ToList())
            {
                Controls.Add(control);
            }

            Controls.Remove(part);
            base.OnInit(e);
        }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        form1.Controls.Add(new Zone { ID = "zone" });
    }
</script>
<!DOCTYPE html>
<html>
<head><title>TwitterWebPart</title></head>
<body><form id="form1" runat="server"></form></body>
</html>
