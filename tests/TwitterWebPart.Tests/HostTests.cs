/*
 * Runs end-to-end tests against the running example host. HostFixture starts it through a script,
 * reads its address from the first output line, and polls until it answers. HostTests acts as a
 * browser: Send makes GET or form POST requests without following redirects, Postback resubmits an
 * ASP.NET page by copying its hidden fields and naming one button, and SignIn approves alice on
 * the Twitter server's authorize page and follows the callback. All tests share one host and its
 * stored token, so tests that need a signed-out page first log out through SignedOutPage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Twitterizer;
using Xunit;

// Starts the example host with the README's start script and this folder's data file, and stops it afterwards.
public class HostFixture : IDisposable
{
    private readonly Process _host;

    public HostFixture()
    {
        // Five levels above the test output folder is taken as the repository root, where the
        // start script's relative paths resolve.
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        _host = Process.Start(new ProcessStartInfo("bash", "host/start.sh tests/TwitterWebPart.Tests/data.json") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
        Url = _host.StandardOutput.ReadLine();
        // Tries up to 121 times, one second apart; the filter stops catching at i = 120, so the
        // last WebException escapes and fails the fixture.
        for (int i = 0; ; i++)
        {
            try
            {
                HostTests.Send(Url);
                return;
            }
            catch (WebException) when (i < 120)
            {
                Thread.Sleep(1000);
            }
        }
    }

    public string Url { get; }

    public void Dispose()
    {
        // Ends the bash process with kill's default signal, then waits up to ten seconds for it to
        // exit.
        Process.Start("kill", _host.Id.ToString()).WaitForExit();
        _host.WaitForExit(10000);
    }
}

// Drives the web part as a browser would; the host's anonymous visitors are all one SharePoint user.
public class HostTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// The Twitter server's fixed address; authorization redirects and the signature test both
    /// expect it.
    /// </summary>
    private const string TwitterUrl = "http://127.0.0.1:8091";
    private readonly string _url;

    public HostTests(HostFixture host)
    {
        _url = host.Url;
    }

    [Fact]
    public void SignInButtonRedirectsToTwitterAuthorization()
    {
        string location = Postback(_url, SignedOutPage(), "btnLogin").Location;
        Assert.Matches("^" + TwitterUrl + "/oauth/authorize\\?oauth_token=\\w+&force_login=true$", location);
    }

    [Fact]
    public void ApprovedSignInSavesTokenAndShowsBothTimelines()
    {
        AssertTimelines(SignIn().Html);
    }

    [Fact]
    public void LaterVisitShowsTimelinesWithoutSigningInAgain()
    {
        SignIn();
        // A plain GET with no OAuth parameters still shows the timelines, so sign-in must have
        // stored the token.
        AssertTimelines(Send(_url).Html);
    }

    [Fact]
    public void ReloadButtonRebuildsBothTabsFromStoredToken()
    {
        // The signed-out form is captured before signing in, so the reload must rebuild the tabs
        // from the stored token rather than from the page's state.
        string signedOut = SignedOutPage();
        SignIn();
        AssertTimelines(Postback(_url, signedOut, "hfbtnReload").Html);
    }

    [Fact]
    public void LogOutDropsOAuthParametersAndShowsSignInAgain()
    {
        (string url, string html) = SignIn();
        string location = Postback(url, html, "hfbtnLogOut").Location;
        Assert.DoesNotContain("oauth_", location);
        Assert.Contains("btnLogin", Send(location).Html);
    }

    [Fact]
    public void ReturnWithUnknownTokenSavesNothing()
    {
        SignedOutPage();
        // An unknown token and verifier must leave the sign-in button, and the following plain
        // visit shows that nothing was stored.
        Assert.Contains("btnLogin", Send(_url + "?oauth_token=unknown&oauth_verifier=unknown").Html);
        Assert.Contains("btnLogin", Send(_url).Html);
    }

    [Fact]
    public void TwitterServerRefusesWrongSignature()
    {
        var tokens = new OAuthTokens { ConsumerKey = "sample-consumer-key", ConsumerSecret = "wrong-secret" };
        // A wrong consumer secret gives a signature that the server cannot match, so it answers
        // 401, which HttpWebRequest raises as a WebException.
        var refusal = Assert.Throws<WebException>(() => OAuthRequest.Send("POST", TwitterUrl + "/oauth/request_token", tokens, "oauth_callback", _url));
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refusal.Response).StatusCode);
    }

    internal static (string Location, string Html) Send(string url, string form = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so that the Location header can be returned and inspected.
        request.AllowAutoRedirect = false;
        if (form != null)
        {
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(form);
            }
        }

        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            string location = response.Headers["Location"];
            return (location == null ? null : new Uri(new Uri(url), location).AbsoluteUri, reader.ReadToEnd());
        }
    }

    private static (string Location, string Html) Postback(string url, string html, string button)
    {
        // The pattern needs the attributes in the order type, name, id, value, as ASP.NET renders
        // hidden fields; values are HTML-decoded, then URL-escaped, and the button is found by a
        // name ending in "$" plus its ID and posted with the value x.
        var fields = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
            .Select(field => field.Groups[1].Value + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(field.Groups[2].Value)))
            .Append(Uri.EscapeDataString(Regex.Match(html, "name=\"([^\"]*\\$" + button + ")\"").Groups[1].Value) + "=x");
        return Send(url, string.Join("&", fields));
    }

    private string SignedOutPage()
    {
        string html = Send(_url).Html;
        // "tabs-1" appears only on the signed-in page; in that case the test logs out and follows
        // the redirect to get the signed-out page.
        return html.Contains("tabs-1") ? Send(Postback(_url, html, "hfbtnLogOut").Location).Html : html;
    }

    // Signs alice in on the Twitter server's page and follows the redirect back to the web part.
    private (string Url, string Html) SignIn()
    {
        string authorize = Postback(_url, SignedOutPage(), "btnLogin").Location;
        // Passing screen_name approves the token directly, and the Location is the web part's
        // callback carrying oauth_token and oauth_verifier.
        string back = Send(TwitterUrl + "/oauth/authorize?oauth_token=" + Regex.Match(authorize, "oauth_token=(\\w+)").Groups[1].Value + "&screen_name=alice").Location;
        return (back, Send(back).Html);
    }

    // Home: alice's and followed bob's tweets, newest first, not carol's; mine: alice's alone.
    private static void AssertTimelines(string html)
    {
        // The page is split at the second tab: everything before it is the home timeline, and the
        // rest is the user's own.
        int mine = html.IndexOf("<div id='tabs-2'");
        Assert.True(mine > 0, "no My Timeline tab");
        string home = html.Substring(0, mine), own = html.Substring(mine);
        Assert.Contains("divUserName\">Alice Tester<", html);
        Assert.DoesNotContain("btnLogin", html);
        // The range 0 to alice's position needs bob's tweet to be present and to come before
        // alice's, newest first; a missing tweet gives -1 and fails.
        Assert.InRange(home.IndexOf("bob tweets"), 0, home.IndexOf("alice tweets"));
        Assert.DoesNotContain("carol tweets", home);
        Assert.Contains("alice tweets", own);
        Assert.DoesNotContain("bob tweets", own);
    }
}
