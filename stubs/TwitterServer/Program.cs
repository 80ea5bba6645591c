// Replacement for Twitter's server: OAuth 1.0a sign-in and the home and user timelines, on a loopback port,
// from a JSON data file. Usage: TwitterServer.exe PORT DATA_FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Twitterizer;

class Program
{
    class Token
    {
        public string Secret = Guid.NewGuid().ToString("N"), ConsumerKey, Callback, ScreenName, Verifier;
    }

    static readonly Dictionary<string, Token> RequestTokens = new Dictionary<string, Token>();
    static readonly Dictionary<string, Token> AccessTokens = new Dictionary<string, Token>();
    static Dictionary<string, object> _data;

    static void Main(string[] args)
    {
        _data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[1]));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Handle(context);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.Abort();
            }
        }
    }

    static IEnumerable<Dictionary<string, object>> Records(string name) => ((object[])_data[name]).Cast<Dictionary<string, object>>();

    static Dictionary<string, object> User(string screenName) => Records("users").FirstOrDefault(user => (string)user["screen_name"] == screenName);

    static void Handle(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        if (path == "/oauth/authorize")
        {
            Authorize(context);
            return;
        }

        var oauth = new Dictionary<string, string>();
        foreach (Match parameter in Regex.Matches(context.Request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\""))
        {
            oauth[Uri.UnescapeDataString(parameter.Groups[1].Value)] = Uri.UnescapeDataString(parameter.Groups[2].Value);
        }

        string Param(string name) => oauth.TryGetValue(name, out string value) ? value : "";
        string consumerKey = Param("oauth_consumer_key");
        string consumerSecret = Records("apps").Where(app => (string)app["key"] == consumerKey).Select(app => (string)app["secret"]).FirstOrDefault();
        bool timeline = path.StartsWith("/1.1/");
        Token token = null;
        if (path != "/oauth/request_token")
        {
            (timeline ? AccessTokens : RequestTokens).TryGetValue(Param("oauth_token"), out token);
        }

        // The token steps are signed with an empty token secret, the timelines with the access token's secret.
        bool tokenValid = path == "/oauth/request_token" || token?.ConsumerKey == consumerKey && (timeline || token.Verifier == Param("oauth_verifier"));
        // Neither the timestamp nor the reuse of a nonce is checked here, while Twitter refuses
        // requests whose timestamp is too far off.
        if (consumerSecret == null || !tokenValid
            || Param("oauth_signature") != OAuthRequest.Signature(context.Request.HttpMethod, context.Request.Url, oauth, consumerSecret, timeline ? token.Secret : ""))
        {
            Write(context, 401, "text/plain", "Unauthorized");
        }
        else if (path == "/oauth/request_token")
        {
            string key = Guid.NewGuid().ToString("N");
            RequestTokens[key] = token = new Token { ConsumerKey = consumerKey, Callback = Param("oauth_callback") };
            Write(context, 200, "application/x-www-form-urlencoded", $"oauth_token={key}&oauth_token_secret={token.Secret}&oauth_callback_confirmed=true");
        }
        else if (path == "/oauth/access_token")
        {
            RequestTokens.Remove(Param("oauth_token"));
            string key = Guid.NewGuid().ToString("N");
            AccessTokens[key] = new Token { ConsumerKey = consumerKey, ScreenName = token.ScreenName };
            int userId = Records("users").ToList().IndexOf(User(token.ScreenName)) + 1;
            Write(context, 200, "application/x-www-form-urlencoded", $"oauth_token={key}&oauth_token_secret={AccessTokens[key].Secret}&user_id={userId}&screen_name={token.ScreenName}");
        }
        else if (path == "/1.1/statuses/home_timeline.json" || path == "/1.1/statuses/user_timeline.json")
        {
            // Home holds the user's own tweets and those of the users they follow; user holds their own.
            var authors = new List<object> { token.ScreenName };
            if (path.Contains("home"))
            {
                authors.AddRange((object[])User(token.ScreenName)["follows"]);
            }

            // Every matching tweet is returned, with no count or paging, whereas Twitter returns
            // 20 by default; each user object is the data file's record without its follows list.
            var statuses = Records("tweets").Where(tweet => authors.Contains(tweet["author"]))
                .OrderByDescending(tweet => DateTime.ParseExact((string)tweet["created_at"], "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture))
                .Select(tweet => new Dictionary<string, object>
                {
                    { "created_at", tweet["created_at"] },
                    { "text", tweet["text"] },
                    { "user", User((string)tweet["author"]).Where(field => field.Key != "follows").ToDictionary(field => field.Key, field => field.Value) }
                });
            Write(context, 200, "application/json", new JavaScriptSerializer().Serialize(statuses.ToList()));
        }
        else
        {
            Write(context, 404, "text/plain", "Not found");
        }
    }

    // The sign-in step: a form asking for a screen name; approving it sends the person back to the callback.
    static void Authorize(HttpListenerContext context)
    {
        // A known screen name alone approves the request token here, with no password, and giving
        // screen_name in the query skips the form; Twitter asks the person to sign in.
        string key = context.Request.QueryString["oauth_token"], screenName = context.Request.QueryString["screen_name"];
        if (key == null || !RequestTokens.TryGetValue(key, out Token token))
        {
            Write(context, 400, "text/html", "<p>Unknown request token.</p>");
        }
        else if (screenName == null)
        {
            Write(context, 200, "text/html", "<form><p>Sign in to Twitter to let the application read your timelines.</p>" +
                $"<input type='hidden' name='oauth_token' value='{key}'>Screen name: <input name='screen_name'> <button>Approve</button></form>");
        }
        else if (User(screenName) == null)
        {
            Write(context, 400, "text/html", "<p>Unknown screen name.</p>");
        }
        else
        {
            token.ScreenName = screenName;
            token.Verifier = Guid.NewGuid().ToString("N");
            context.Response.Redirect(token.Callback + (token.Callback.Contains("?") ? "&" : "?") + $"oauth_token={key}&oauth_verifier={token.Verifier}");
        }
    }

    static void Write(HttpListenerContext context, int status, string contentType, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType + "; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
