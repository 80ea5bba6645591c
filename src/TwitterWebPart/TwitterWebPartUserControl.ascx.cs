/*
 * Shows a signed-in user's Twitter home and own timelines in a two-tab panel, using an OAuth
 * access token stored per SharePoint user ID in a list on the root web. On first load, Page_Load
 * looks up that token; if it finds one, it renders both timelines, and otherwise CallSaveUserToken
 * tries to exchange the oauth_token and oauth_verifier request values for a token, saves it and
 * renders. Login deletes any stored token and redirects to Twitter's authorization page with the
 * current URL as the callback, so the user returns to Page_Load with those values. Logout deletes
 * the stored item and reloads the page without the OAuth values. The two timeline methods share
 * _sbMain and must run home first, then mine.
 */
namespace TwitterWebPart.TwitterWebPart
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Twitterizer;
    using System.Data.SqlClient;

    /// <summary>
    /// Represents TwitterWebPartUserControl class derived from UserControl base class.
    /// </summary>
    public class TwitterWebPartUserControl : UserControl
    {
        /// <summary>
        /// Holds the content and HTML tags
        /// </summary>
        private StringBuilder _sbMain = new StringBuilder();

        /// <summary>
        /// Holds the reference for oAuthExample.oAuthTwitter class
        /// </summary>
        private oAuthExample.oAuthTwitter oAuth = new oAuthExample.oAuthTwitter();

        /// <summary>
        /// Fetches and holds current logged in user ID
        /// </summary>
        private string _curUsrId = SPContext.Current.Web.CurrentUser.ID.ToString();
        /// <summary>
        /// These fields are copied from Constants when the control is constructed, like _curUsrId,
        /// which requires SPContext.Current.Web.CurrentUser to be non-null at that point.
        /// </summary>
        private string _twitterWebpartList = Constants._twitterWebpartList;
        private string _consumerKey = Constants._consumerKey;
        private string _consumerSecret = Constants._consumerSecret;

        #region Controls

        /// <summary>
        /// Represents the webpart table control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlTable tblWebPart;

        /// <summary>
        /// Represents the Twitter Image control
        /// </summary>
        protected global::System.Web.UI.WebControls.Image imgTwitter;

        /// <summary>
        /// Represents the div control to show the user name.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUserName;

        /// <summary>
        /// Represents the main div control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMain;

        /// <summary>
        /// Represents the div control to show the WebPart Developer Info
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divCopyright;

        /// <summary>
        /// Represents the login table control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlTable tblLogin;

        /// <summary>
        /// Represents the login button control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button btnLogin;

        /// <summary>
        /// Represents the logout button control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button hfbtnLogOut;

        /// <summary>
        /// Represents the reload button control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button hfbtnReload;

        #endregion

        #region Events

        /// <summary>
        /// Executes on the page load event.

        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">EventArgs reference</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Rendering happens only on the first request; postbacks from the logout and reload
            // buttons are handled by their click handlers.
            if (!IsPostBack)
            {
                bool noStoredToken = false;
                // Login is shown and the timelines are hidden until a token is found or saved;
                // PopulateDataForHomeTimeline flips both.
                tblLogin.Visible = true;
                tblWebPart.Visible = false;
                Twitterizer.OAuthTokens accessToken = new Twitterizer.OAuthTokens();
                try
                {
                    // oWeb is used only as the argument to CallSaveUserToken; the token lookup
                    // opens its own site through Global.GetUserByUserID.
                    using (SPSite oSite = new SPSite(SPContext.Current.Web.Url))
                    {
                        using (SPWeb oWeb = oSite.OpenWeb())
                        {
                            SPListItem item = Global.GetUserByUserID(_curUsrId);

                            if (item != null)
                            {
                                // The column names must match those written in SaveUserToken,
                                // including the AccessTokenSecrete spelling.
                                accessToken.AccessToken = item["AccessToken"].ToString();
                                accessToken.AccessTokenSecret = item["AccessTokenSecrete"].ToString();
                                accessToken.ConsumerKey = _consumerKey;
                                accessToken.ConsumerSecret = _consumerSecret;
                                PopulateDataForHomeTimeline(accessToken);
                                PopulateDataForMyTimeline(accessToken);
                                tblWebPart.Visible = true;
                            }
                            else
                            {
                                // No stored token means this request may be Twitter's redirect
                                // back with oauth_token and oauth_verifier, which
                                // CallSaveUserToken tries to turn into a saved token.
                                noStoredToken = true;
                                CallSaveUserToken(oWeb, noStoredToken, accessToken);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// LogIn button click event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">EventArgs reference</param>
        protected void btnLogin_Click(object sender, EventArgs e)
        {
            try
            {
                // A new authorization starts only when the request is not already a callback
                // carrying oauth_token.
                if (Request["oauth_token"] == null)
                {
                    // Deleting the stored item first means the token saved after the callback is
                    // the only one for this user, since SaveUserToken always adds a new item.
                    SPListItem item = Global.GetUserByUserID(_curUsrId);
                    if (item != null)
                    {
                        item.Delete();
                    }

                    // Twitter sends the user back to this same URL, where the non-postback
                    // Page_Load picks up oauth_token and oauth_verifier.
                    oAuth.CallBackUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                    // The suffix assumes the authorization link already has a query string; for
                    // example, "…/authorize?oauth_token=x" becomes
                    // "…/authorize?oauth_token=x&force_login=true".
                    Response.Redirect(oAuth.AuthorizationLinkGet() + "&force_login=true");
                }
            }
            catch
            {
                string script = "<script type=\"text/javascript\">alert('Couldn\\'t connect to Twitter. Please try later.');</script>";
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
            }
        }

        /// <summary>
        /// Logout button click event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">EventArgs reference</param>
        protected void hfbtnLogOut_Click(object sender, EventArgs e)
        {
            try
            {
                SPSite oSPS = new SPSite(SPContext.Current.Web.Url);
                SPWeb oSPW;
                SPList oList;
                SPListItemCollection listItemCollection;
                using (oSPS)
                {
                    try
                    {
                        using (oSPW = oSPS.RootWeb)
                        {
                            oSPW.AllowUnsafeUpdates = true;
                            oList = oSPW.GetList(oSPW.Url + _twitterWebpartList);
                            listItemCollection = oList.Items;
                            // Every list item is checked by its UserId text against the current
                            // user's ID; if none matches, the loop ends without a redirect.
                            for (int itemIndex = 0; itemIndex < listItemCollection.Count; itemIndex++)
                            {
                                SPListItem item = listItemCollection[itemIndex];
                                if (item["UserId"].ToString() == _curUsrId)
                                {
                                    // The redirect right after the delete ends the request, so the
                                    // loop does not go on over the changed collection.
                                    item.Delete();
                                    // The OAuth values are dropped so the reloaded page does not
                                    // try to exchange them again; for example,
                                    // "PageView=Shared&oauth_token=a&oauth_verifier=b" leaves
                                    // "PageView=Shared".
                                    NameValueCollection qscoll = HttpUtility.ParseQueryString(HttpContext.Current.Request.QueryString.ToString());
                                    qscoll.Remove("oauth_token");
                                    qscoll.Remove("oauth_verifier");
                                    // The result is the current path plus the remaining query, for
                                    // example "/Pages/Home.aspx?PageView=Shared".
                                    string url = HttpContext.Current.Request.Path + "?" + qscoll;
                                    // Response.Redirect ends the response by throwing, which
                                    // the surrounding catches pass on; AllowUnsafeUpdates is
                                    // not reset on that path.
                                    Response.Redirect(url);
                                }
                            }

                            oSPW.AllowUnsafeUpdates = false;
                        }
                    }
                    catch
                    {
                        string script = "<script type=\"text/javascript\">alert('Unable to log out. Please try later.');</script>";
                        this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The noStoredToken flag is true on the only call, from Page_Load.
        /// </summary>
        private void CallSaveUserToken(SPWeb oWeb, bool noStoredToken, OAuthTokens accessToken)
        {
            bool isSaved;
            string script;
            using (oWeb)
            {
                try
                {
                    // On a plain first visit these request values are absent and any exception is
                    // swallowed, so what follows depends only on whether Token and TokenSecret
                    // were set.
                    oAuth.AccessTokenGet(Request["oauth_token"], Request["oauth_verifier"]);
                }
                catch
                {
                }

                if (noStoredToken)
                {
                    // If the exchange leaves either value null, nothing is saved and the login
                    // table set in Page_Load stays visible.
                    if (oAuth.Token != null && oAuth.TokenSecret != null)
                    {
                        isSaved = SaveUserToken(oAuth.Token, oAuth.TokenSecret);
                        // Timelines are rendered only after the token is stored, so the next visit
                        // finds it through Global.GetUserByUserID.
                        if (isSaved)
                        {
                            accessToken.AccessToken = oAuth.Token;
                            accessToken.AccessTokenSecret = oAuth.TokenSecret;
                            accessToken.ConsumerKey = _consumerKey;
                            accessToken.ConsumerSecret = _consumerSecret;
                            tblLogin.Visible = false;
                            PopulateDataForHomeTimeline(accessToken);
                            PopulateDataForMyTimeline(accessToken);
                        }
                        else
                        {
                            script = "<script type=\"text/javascript\">alert('Sorry! Unable to process your request.');</script>";
                            this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Populates the tweets and dates of user's timeline of Home.
        /// </summary>
        private void PopulateDataForHomeTimeline(OAuthTokens accessToken)
        {
            try
            {
                // Any caller that reaches this point switches from the login view to the timeline
                // view, even if the Twitter request fails below.
                tblLogin.Visible = false;
                tblWebPart.Visible = true;
                // The home tab writes the opening tab markup and leaves tabs-1 open;
                // PopulateDataForMyTimeline must run right after to close it and assign the HTML.
                _sbMain.Append(" <div style='width: auto'>" +
                         "<div id='tabs' >" +
                         "<ul>" +
                         "<a title='Log Out' onclick=\'LogOutbtn()\';>" +
                         "<img src='/_layouts/images/TwitterWebPart/gnome_panel_force_quit.png' style='height: 25px;margin-right: 8px;margin-top: 2px;cursor:pointer; " +
                         "float:right; width: 25px;'></a>" +
                         "<li><a href='#tabs-1'>Home Timeline</a></li>" +
                         "<li><a href='#tabs-2'>My Timeline</a></li>" +
                         "</ul>" +
                         "<div id='tabs-1' style='overflow: auto;height: auto;'>");
                // Only a Success result adds tweets; any other result leaves the home tab empty
                // without an alert.
                TwitterResponse<TwitterStatusCollection> homeTimeline = TwitterTimeline.HomeTimeline(accessToken);
                if (homeTimeline.Result == RequestResult.Success)
                {
                    foreach (var status in homeTimeline.ResponseObject)
                    {
                        _sbMain.AppendFormat(" <div><div><div style='float: left'><a href='{0}' target='_blank'><img src='{1}'/></a>" +
                        "</div>" +
                        "<div style='margin-left: 55px;'>" +
                        "<p><h3><a href='{0}' target='_blank' style='text-decoration: none; color:#5CB3FF' title='View proflie'> {2} </a></h3> </p> " +
                        "<p style='margin-top: -15px'> {3} </p> " +
                        "<p style='color:#4E387E'>{4}</p> " +
                        "</div><div style='clear: both'></div></div></div> ", EncodeHtml("http://twitter.com/#!/" + status.User.ScreenName), EncodeHtml(status.User.ProfileImageLocation), EncodeHtml(status.User.Name), EncodeHtml(status.Text), status.CreatedDate);
                    }
                }
            }
            catch
            {
                string script = "<script type=\"text/javascript\">alert('Unable to generate Home Timeline data.');</script>";
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
            }
        }

        /// <summary>
        /// Populates the tweets and dates of user's timeline.
        /// </summary>
        private void PopulateDataForMyTimeline(OAuthTokens accessToken)
        {
            bool isFirstTime = true;
            try
            {
                // This closes the tabs-1 div opened by PopulateDataForHomeTimeline and opens the
                // second tab.
                _sbMain.Append("</div><div id='tabs-2' style='height: auto;overflow: auto;width: auto'>");
                TwitterResponse<TwitterStatusCollection> userTimeline = TwitterTimeline.UserTimeline(accessToken);
                if (userTimeline.Result == RequestResult.Success)
                {
                    foreach (var status in userTimeline.ResponseObject)
                    {
                        // divUserName takes the author name of the first tweet in the user's own
                        // timeline; an empty or failed timeline leaves it unchanged.
                        if (isFirstTime)
                        {
                            /*this executes only for the first tweet*/
                            divUserName.InnerText = status.User.Name;
                            isFirstTime = false;
                        }

                        _sbMain.AppendFormat(" <div><div><div style='float: left'><a href='{0}' target='_blank'><img src='{1}'/></a>" +
                        "</div>" +
                        "<div style='margin-left: 55px;'>" +
                        "<p><h3><a href='{0}' target='_blank' style='text-decoration: none; color:#5CB3FF' title='View proflie'> {2} </a></h3> </p> " +
                        "<p style='margin-top: -15px'> {3} </p> " +
                        "<p style='color:#4E387E'>{4}</p> " +
                        "</div>" +
                        "<div style='clear: both'></div></div></div> ", EncodeHtml("http://twitter.com/#!/" + status.User.ScreenName), EncodeHtml(status.User.ProfileImageLocation), EncodeHtml(status.User.Name), EncodeHtml(status.Text), status.CreatedDate);
                    }

                }
            }
            catch
            {
                string script = "<script type=\"text/javascript\">alert('Unable to generate User Timeline data.');</script>";
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
            }

            // The three closing tags end tabs-2, the tabs container and the outer wrapper; they
            // run even after a failure, so divMain always receives the markup built so far.
            _sbMain.Append("</div></div></div>");
            divMain.InnerHtml = _sbMain.ToString();
            divCopyright.InnerText = "copyright © Obdanor Solutions. All rights reserved";
        }

        /// <summary>
        /// Stores a logged in user's token into the list.
        /// </summary>
        /// <param name="accessToken">Accesstoken of the logged in user</param>
        /// <param name="accessTokenSecret">AccessToken secret of the logged in user</param>
        private bool SaveUserToken(string accessToken, string accessTokenSecret)
        {
            // Success stays true unless any step of opening the list, adding or updating the item
            // throws.
            bool success = true;
            SPList oList = null;
            SPListItem newItem = null;


            try
            {
                SPSite oSPS = new SPSite(SPContext.Current.Web.Url);
                SPWeb oSPW;
                using (oSPS)
                {
                    using (oSPW = oSPS.RootWeb)
                    {
                        oSPW.AllowUnsafeUpdates = true;
                        oList = oSPW.GetList(oSPW.Url + _twitterWebpartList);

                        // A new item is added every time; one item per user is kept only by the
                        // callers, since Page_Load saves only after the lookup found none and
                        // login deletes the stored item first.
                        newItem = oList.AddItem();
                        // UserId is stored as the SharePoint user ID text, which is what
                        // Global.GetUserByUserID and the logout loop compare against.
                        newItem["UserId"] = _curUsrId;
                        newItem["AccessToken"] = accessToken;
                        newItem["AccessTokenSecrete"] = accessTokenSecret;
                        newItem.Update();
                        oSPW.AllowUnsafeUpdates = false;
                    }
                }
                
            }
            catch
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// HTML-encodes a value for use in element content and quoted attributes.
        /// </summary>
        /// <param name="value">value to encode</param>
        private static string EncodeHtml(string value)
        {
            // A null value yields an empty string, so the format slot is blank instead of the call
            // failing.
            if (value == null)
            {
                return string.Empty;
            }

            // Single quotes become &#39; so a value cannot end the single-quoted attributes in the
            // tweet templates; for example, "O'Neil" becomes "O&#39;Neil".
            return HttpUtility.HtmlEncode(value).Replace("'", "&#39;");
        }
        #endregion


        /// <summary>
        /// Because this is a postback, Page_Load skips rendering, so this handler rebuilds both
        /// timelines from the stored token; with no stored item nothing is rendered.
        /// </summary>
        protected void hfbtnReload_Click(object sender, EventArgs e)
        {
            Twitterizer.OAuthTokens accessToken = new Twitterizer.OAuthTokens();
            try
            {
                using (SPSite oSite = new SPSite(SPContext.Current.Web.Url))
                {
                    using (SPWeb oWeb = oSite.OpenWeb())
                    {
                        SPListItem item = Global.GetUserByUserID(_curUsrId);

                        if (item != null)
                        {
                            accessToken.AccessToken = item["AccessToken"].ToString();
                            accessToken.AccessTokenSecret = item["AccessTokenSecrete"].ToString();
                            accessToken.ConsumerKey = _consumerKey;
                            accessToken.ConsumerSecret = _consumerSecret;
                            // The same home-then-mine order as Page_Load is needed because the
                            // second call closes the markup the first opens.
                            PopulateDataForHomeTimeline(accessToken);
                            PopulateDataForMyTimeline(accessToken);
                        }  
                    }
                }

                
            }
            catch
            {
            }
        }
    }
}
