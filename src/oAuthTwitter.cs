namespace oAuthExample
{
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Web;
    using Twitterizer;
    using TwitterWebPart;

    /// <summary>
    /// Signs a user in with Twitter by OAuth 1.0a, at the address in web.config's TwitterUrl.
    /// </summary>
    public class oAuthTwitter
    {
        private string _twitterUrl = ConfigurationManager.AppSettings["TwitterUrl"];

        public string CallBackUrl { get; set; }

        public string Token { get; set; }

        public string TokenSecret { get; set; }

        /// <summary>
        /// Gets a request token and returns the address where the user authorizes it.
        /// </summary>
        public string AuthorizationLinkGet()
        {
            NameValueCollection answer = Post("/oauth/request_token", null, "oauth_callback", CallBackUrl);
            return _twitterUrl + "/oauth/authorize?oauth_token=" + HttpUtility.UrlEncode(answer["oauth_token"]);
        }

        /// <summary>
        /// Exchanges an authorized request token and its verifier for the user's access token.
        /// </summary>
        public void AccessTokenGet(string authToken, string verifier)
        {
            NameValueCollection answer = Post("/oauth/access_token", authToken, "oauth_verifier", verifier);
            Token = answer["oauth_token"];
            TokenSecret = answer["oauth_token_secret"];
        }

        private NameValueCollection Post(string path, string token, string name, string value)
        {
            // The callback arrives in a new request without the request token's secret, so both steps sign
            // with an empty token secret.
            OAuthTokens tokens = new OAuthTokens { AccessToken = token, AccessTokenSecret = "", ConsumerKey = Constants._consumerKey, ConsumerSecret = Constants._consumerSecret };
            return HttpUtility.ParseQueryString(OAuthRequest.Send("POST", _twitterUrl + path, tokens, name, value));
        }
    }
}
