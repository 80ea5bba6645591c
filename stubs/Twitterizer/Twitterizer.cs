// Replacement for the Twitterizer library: the called members only, reading timelines from the Twitter REST API
// at the appSettings key TwitterUrl by OAuth 1.0a (HMAC-SHA1) signed requests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Twitterizer
{
    public class OAuthTokens
    {
        public string AccessToken { get; set; }

        public string AccessTokenSecret { get; set; }

        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }
    }

    public enum RequestResult
    {
        Success,
        Failure
    }

    public class TwitterResponse<T>
    {
        public RequestResult Result { get; set; }

        public T ResponseObject { get; set; }
    }

    public class TwitterStatusCollection : Collection<TwitterStatus>
    {
    }

    public class TwitterStatus
    {
        public TwitterUser User { get; set; }

        public string Text { get; set; }

        public DateTime CreatedDate { get; set; }
    }

    public class TwitterUser
    {
        public string ScreenName { get; set; }

        public string Name { get; set; }

        public string ProfileImageLocation { get; set; }
    }

    public static class TwitterTimeline
    {
        /// <summary>
        /// Only the tokens are taken here, while Twitterizer's HomeTimeline also has an overload
        /// that takes timeline options such as a count.
        /// </summary>
        public static TwitterResponse<TwitterStatusCollection> HomeTimeline(OAuthTokens tokens) => Get("home_timeline", tokens);

        public static TwitterResponse<TwitterStatusCollection> UserTimeline(OAuthTokens tokens) => Get("user_timeline", tokens);

        private static TwitterResponse<TwitterStatusCollection> Get(string timeline, OAuthTokens tokens)
        {
            var response = new TwitterResponse<TwitterStatusCollection> { Result = RequestResult.Failure };
            try
            {
                string json = OAuthRequest.Send("GET", ConfigurationManager.AppSettings["TwitterUrl"] + "/1.1/statuses/" + timeline + ".json", tokens, null, null);
                var statuses = new TwitterStatusCollection();
                foreach (Dictionary<string, object> status in (IEnumerable)new JavaScriptSerializer().DeserializeObject(json))
                {
                    var user = (Dictionary<string, object>)status["user"];
                    statuses.Add(new TwitterStatus
                    {
                        Text = (string)status["text"],
                        CreatedDate = DateTime.ParseExact((string)status["created_at"], "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture),
                        User = new TwitterUser { ScreenName = (string)user["screen_name"], Name = (string)user["name"], ProfileImageLocation = (string)user["profile_image_url"] }
                    });
                }

                response.ResponseObject = statuses;
                response.Result = RequestResult.Success;
            }
            catch (Exception)
            {
                // A refused request or an unreadable answer is reported through Result.
            }

            return response;
        }
    }

    public static class OAuthRequest
    {
        /// <summary>
        /// Sends a request signed with the consumer and, when given, the token; one more OAuth parameter may be named.
        /// Returns the answer's body and throws WebException when the server refuses.
        /// </summary>
        public static string Send(string method, string url, OAuthTokens tokens, string name, string value)
        {
            var parameters = new Dictionary<string, string>
            {
                { "oauth_consumer_key", tokens.ConsumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_version", "1.0" }
            };
            if (tokens.AccessToken != null)
            {
                parameters["oauth_token"] = tokens.AccessToken;
            }

            if (name != null)
            {
                parameters[name] = value;
            }

            parameters["oauth_signature"] = Signature(method, new Uri(url), parameters, tokens.ConsumerSecret, tokens.AccessTokenSecret);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["Authorization"] = "OAuth " + string.Join(", ", parameters.Select(p => Escape(p.Key) + "=\"" + Escape(p.Value) + "\""));
            if (method == "POST")
            {
                request.ContentLength = 0;
            }

            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The HMAC-SHA1 signature of a request with these OAuth parameters (any oauth_signature among them is left out).
        /// </summary>
        public static string Signature(string method, Uri url, IDictionary<string, string> parameters, string consumerSecret, string tokenSecret)
        {
            string normalized = string.Join("&", parameters.Where(p => p.Key != "oauth_signature")
                .Select(p => Escape(p.Key) + "=" + Escape(p.Value)).OrderBy(p => p, StringComparer.Ordinal));
            string text = method + "&" + Escape(url.GetLeftPart(UriPartial.Path)) + "&" + Escape(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Escape(consumerSecret) + "&" + Escape(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(text)));
            }
        }

        private static string Escape(string value) => Uri.EscapeDataString(value ?? "");
    }
}
