/*
 * Starts the site once for the site test collection and gives tests direct access to its data. The
 * constructor removes the SQLite database and the XML file in web/App_Data and runs web/start.sh
 * under bash. It then polls /index.aspx every half second until it answers with success; Dispose
 * kills the process tree. Sql runs statements through python3 and sqlite3, and Weibo loads the XML
 * file. Browser acts as one visitor with its own cookies and re-posts each page's hidden __
 * fields.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Site.Tests;

/// <summary>
/// The site as the README starts it, on a fresh database and a fresh Weibo stand-in file.
/// </summary>
public sealed class Site : IDisposable
{
    public const string Address = "http://127.0.0.1:8080";
    public static readonly string WebRoot = FindWebRoot();
    private readonly Process _process;

    public Site()
    {
        // File.Delete does nothing when a file is absent, so each run begins without the previous
        // run's data.
        File.Delete(Path.Combine(WebRoot, "App_Data/site.db"));
        File.Delete(Path.Combine(WebRoot, "App_Data/weibo.xml"));
        _process = Process.Start(new ProcessStartInfo("bash", [Path.Combine(WebRoot, "start.sh")]) { RedirectStandardInput = true })!;
        using var client = new HttpClient();
        // 300 tries half a second apart give the site about 150 seconds to come up.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                // While the server is not yet listening, .Result throws AggregateException. The
                // catch swallows it so polling goes on.
                if (client.GetAsync(Address + "/index.aspx").Result.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(500);
        }
        // Reached only when none of the 300 tries got a success status.
        throw new TimeoutException("the site did not start");
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, so processes started by the script stop as well.
    /// </summary>
    public void Dispose() => _process.Kill(true);

    private static string FindWebRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first ancestor that holds web/start.sh.
        while (!File.Exists(Path.Combine(dir!.FullName, "web/start.sh")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, "web");
    }

    /// <summary>
    /// Runs SQL with its values as parameters on the site's database; the rows come back as JSON.
    /// </summary>
    public static JsonElement[] Sql(string sql, params object[] values)
    {
        // The Python script takes the database path, the SQL and the JSON values as argv and binds
        // the values to ? placeholders. It commits and prints fetchall() as JSON, so each row
        // arrives as a JSON array and a statement without rows gives an empty array.
        var startInfo = new ProcessStartInfo("python3", ["-c",
            "import json, sqlite3, sys\nc = sqlite3.connect(sys.argv[1])\nr = c.execute(sys.argv[2], json.loads(sys.argv[3])).fetchall()\nc.commit()\nprint(json.dumps(r))",
            Path.Combine(WebRoot, "App_Data/site.db"), sql, JsonSerializer.Serialize(values)]) { RedirectStandardOutput = true };
        using var process = Process.Start(startInfo)!;
        // ReadToEnd waits for the script's whole output. Results are indexed as rows[row][column].
        return JsonSerializer.Deserialize<JsonElement[]>(process.StandardOutput.ReadToEnd())!;
    }

    public static XDocument Weibo() => XDocument.Load(Path.Combine(WebRoot, "App_Data/weibo.xml"));
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site>;

/// <summary>
/// One visitor: keeps the session cookie and posts back the last page's form, as a browser does.
/// </summary>
public class Browser
{
    /// <summary>
    /// The CookieContainer carries the session cookie from request to request, and relative paths
    /// resolve against Site.Address.
    /// </summary>
    private readonly HttpClient _client = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Site.Address) };

    public string Html { get; private set; } = string.Empty;
    /// <summary>
    /// The final address of the last response after redirects. Post resolves the form action
    /// against it, and tests read its query.
    /// </summary>
    public Uri Url { get; private set; }

    /// <summary>
    /// Collects the text of every alert('...') call on the page. The non-greedy match keeps two
    /// alerts on one line apart.
    /// </summary>
    public string[] Alerts => Regex.Matches(Html, @"alert\('(.*?)'\)").Select(m => m.Groups[1].Value).ToArray();

    public Browser Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));

    public HttpResponseMessage GetRaw(string path) => _client.GetAsync(path).Result;

    /// <summary>
    /// Posts the page's form back, its hidden state first.
    /// </summary>
    public Browser Post(params (string name, string value)[] fields)
    {
        // The first form's action, HTML-decoded so entities such as &amp; become plain characters
        // in the URL.
        var action = WebUtility.HtmlDecode(Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        // Matches hidden inputs named __something, such as __VIEWSTATE, only in the attribute
        // order type, name, id, value. A field the caller passes replaces the page's value instead
        // of being sent twice.
        var state = Regex.Matches(Html, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
            .Select(m => (name: m.Groups[1].Value, value: WebUtility.HtmlDecode(m.Groups[2].Value)))
            .Where(f => !fields.Any(given => given.name == f.name));
        var content = new FormUrlEncodedContent(state.Concat(fields).Select(f => new KeyValuePair<string, string>(f.name, f.value)));
        // The action is resolved against the current page's URL, so a relative action posts to the
        // same folder.
        return Send(new HttpRequestMessage(HttpMethod.Post, new Uri(Url, action)) { Content = content });
    }

    /// <summary>
    /// A LinkButton's or the pager's postback.
    /// </summary>
    public Browser PostBack(string target, string argument = "", params (string, string)[] fields)
        => Post([("__EVENTTARGET", target), ("__EVENTARGUMENT", argument), .. fields]);

    private Browser Send(HttpRequestMessage request)
    {
        var response = _client.Send(request);
        Url = response.RequestMessage!.RequestUri!;
        Html = response.Content.ReadAsStringAsync().Result;
        // A non-success status fails the test with the body as the message, so callers only ever
        // work with pages that loaded.
        Assert.True(response.IsSuccessStatusCode, Html);
        return this;
    }
}
