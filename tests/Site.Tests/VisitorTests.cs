/*
 * Drives the public index page as a visitor. It covers the newest visible posts and signing in
 * through the image button. It also covers sending to chosen followers, form checks, row commands
 * and hiding posts marked gone in the XML file. Fields builds the whole form at once, so every
 * Post sets each field. Results are checked on the page, in the database through Site.Sql and in
 * the XML through Site.Weibo. Posted texts carry a random suffix so tests sharing the one site
 * find their own rows.
 */
using System.Text.RegularExpressions;

namespace Site.Tests;

[Collection("site")]
public class VisitorTests
{
    private const string Tip = "侧身收腹，抓紧扶手，跟着人流稳步上车。";
    /// <summary>
    /// The five names offered in each of the three follower lists after sign-in.
    /// </summary>
    private static readonly string[] Followers = ["小明", "小红", "小刚", "小丽", "小强"];

    /// <summary>
    /// rd_1, the default, sends the preset option and is stored as SEND_TYPE 1. rd_2 sends
    /// statusText and is stored as 2.
    /// </summary>
    private static (string, string)[] Fields(string f1 = "", string f2 = "", string f3 = "", string type = "rd_1", string option = "", string text = "")
        => [("dr_list1", f1), ("dr_list2", f2), ("dr_list3", f3), ("sendtype", type), ("dr_option", option), ("statusText", text)];

    /// <summary>
    /// After this round trip the URL's query holds oauth_verifier, and the same Browser keeps the
    /// signed-in session.
    /// </summary>
    private static Browser SignIn() => new Browser().Get("/index.aspx").Post([("sinaButton.x", "1"), ("sinaButton.y", "1"), .. Fields()]);

    private static Browser Update(Browser browser, params (string, string)[] fields) => browser.Post([("update.x", "1"), ("update.y", "1"), .. fields]);

    /// <summary>
    /// Ten hex characters make the text unique, so LIKE lookups and page checks match only this
    /// test's post.
    /// </summary>
    private static string OwnText() => "秘籍" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Searches by substring because SHARECONTENT can hold more than the text itself.
    /// </summary>
    private static string StatusOf(string text) => Site.Sql("SELECT STATUS_ID FROM SHARELOG WHERE SHARECONTENT LIKE ?", "%" + text + "%")[0][0].GetString()!;

    [Fact]
    public void FirstVisitShowsTheSixNewestVisiblePosts()
    {
        try
        {
            for (var i = 1; i <= 8; i++)
            {
                // Eight posts with far-future times, with post 8 marked DELETED. The page shows
                // six, so it skips 8, lists 7 down to 2 and leaves 1 out.
                Site.Sql("INSERT INTO SHARELOG (STATUS_ID, USERID, USERNAME, SHARECONTENT, DELETED, INPUTDATE) VALUES (?, '1', ?, '内容', ?, ?)",
                    "first" + i, "user" + i, i == 8 ? 1 : 0, $"2099-01-01 00:00:0{i}");
            }

            var html = new Browser().Get("/index.aspx").Html;

            // Every <b>…</b> on the page is taken as a user name.
            Assert.Equal(["user7", "user6", "user5", "user4", "user3", "user2"], Regex.Matches(html, "<b>(.*?)</b>").Select(m => m.Groups[1].Value));
        }
        finally
        {
            Site.Sql("DELETE FROM SHARELOG WHERE STATUS_ID LIKE 'first%'");
        }
    }

    [Fact]
    public void SignInStoresTheUserFollowsTheEventAndFillsTheFollowerLists()
    {
        var browser = SignIn();

        Assert.Contains("oauth_verifier=", browser.Url.Query);
        // Each follower appears once in each of the three lists.
        Assert.All(Followers, name => Assert.Equal(3, Regex.Matches(browser.Html, $"<option value=\"{name}\">").Count));
        // Sign-in stores user 1001 and writes a follow from 1001 to 2000 into the XML.
        Assert.Equal("挤车达人", Site.Sql("SELECT USERNAME FROM SHN_USER WHERE USERID = ?", "1001").Single()[0].GetString());
        Assert.Contains(Site.Weibo().Root!.Elements("follow"), f => (string)f.Attribute("from")! == "1001" && (string)f.Attribute("to")! == "2000");
    }

    [Fact]
    public void SendPostsThePresetTipToEachChosenFollower()
    {
        var browser = SignIn();
        // IFNULL gives 0 on an empty table, so ID > lastId picks only the rows this send adds.
        var lastId = Site.Sql("SELECT IFNULL(MAX(ID), 0) FROM SHARELOG")[0][0].GetInt32();

        // Two followers are chosen and the third list is left empty, giving one row and one status
        // per follower.
        Update(browser, Fields("小明", "小红", option: Tip));

        var rows = Site.Sql("SELECT FENS, SEND_TYPE, STATUS_ID, SHARECONTENT FROM SHARELOG WHERE ID > ? ORDER BY ID", lastId);
        Assert.Equal(["小明", "小红"], rows.Select(r => r[0].GetString()));
        Assert.All(rows, r => Assert.Equal("1", r[1].GetString()));
        Assert.All(rows, r => Assert.Contains(Tip, r[3].GetString()));
        // The stored content ends with the site's index address after the tip.
        Assert.All(rows, r => Assert.EndsWith(Site.Address + "/index.aspx", r[3].GetString()));
        var statuses = Site.Weibo().Root!.Elements("status").ToDictionary(s => (string)s.Attribute("id")!);
        // Each row's STATUS_ID names a status element in the XML. Its to attribute is the
        // follower, and its text is the full content.
        Assert.All(rows, r => Assert.Equal(r[0].GetString(), (string)statuses[r[2].GetString()!].Attribute("to")!));
        Assert.All(rows, r => Assert.Equal(r[3].GetString(), statuses[r[2].GetString()!].Value));
        Assert.Contains("<p>发布成功</p>", browser.Html);
        // The page shows the first 30 characters of a post followed by 。。。, and both new posts
        // appear.
        Assert.Equal(2, Regex.Matches(browser.Html, Regex.Escape(rows[0][3].GetString()![..30] + "。。。")).Count);
    }

    [Fact]
    public void SendPostsOwnText()
    {
        var browser = SignIn();
        var text = OwnText();

        Update(browser, Fields("小刚", type: "rd_2", text: text));

        var row = Site.Sql("SELECT FENS, SEND_TYPE, MIJI_OPTION, DELETED FROM SHARELOG WHERE STATUS_ID = ?", StatusOf(text)).Single();
        // MIJI_OPTION is 0 when own text is sent.
        Assert.Equal(["小刚", "2", "0"], row.EnumerateArray().Take(3).Select(c => c.GetString()));
        Assert.Equal(0, row[3].GetInt32());
        // The first 12 characters lie within the 30-character preview.
        Assert.Contains(text[..12], browser.Html);
    }

    [Fact]
    public void SendChecksTheFormAndRefusesARepeat()
    {
        Assert.Contains("请先登陆新浪微博", Update(new Browser().Get("/index.aspx"), Fields()).Alerts);

        var browser = SignIn();
        // Each call leaves out one thing: no follower, the same follower twice, no option with
        // rd_1, no text with rd_2. Each of these draws its own alert.
        Assert.Contains("请选择粉丝", Update(browser, Fields(option: Tip)).Alerts);
        Assert.Contains("请不要选择重复的粉丝", Update(browser, Fields("小明", "", "小明", option: Tip)).Alerts);
        Assert.Contains("请选择秘籍", Update(browser, Fields("小明")).Alerts);
        Assert.Contains("请填写内容", Update(browser, Fields("小明", type: "rd_2")).Alerts);

        var text = OwnText();
        Assert.Empty(Update(browser, Fields("小丽", type: "rd_2", text: text)).Alerts);
        // The same text to the same follower a second time is refused, and only one row is stored.
        Assert.Contains("不能重复发布", Update(browser, Fields("小丽", type: "rd_2", text: text)).Alerts);
        Assert.Single(Site.Sql("SELECT ID FROM SHARELOG WHERE SHARECONTENT LIKE ?", "%" + text + "%"));
    }

    [Fact]
    public void RowCommandsOpenRepostFavoriteAndRememberAPost()
    {
        // Row commands post the repeater's control names. ctl00 is the first row, tried here
        // without sign-in.
        Assert.Contains("请先登录你的微博", new Browser().Get("/index.aspx").PostBack("Repeater_UserList$ctl00$Favorite", "", Fields()).Alerts);

        var browser = SignIn();
        var text = OwnText();
        Update(browser, Fields("小强", type: "rd_2", text: text));
        var statusId = StatusOf(text);

        // The newest post is the first row.
        var address = Regex.Match(browser.PostBack("Repeater_UserList$ctl00$Url", "", Fields()).Html, @"window\.open\('([^']*)'").Groups[1].Value;
        // The Url command answers with a window.open script to weibo.axd for user 1001 and the
        // post's status id, and a new visitor can open that address.
        Assert.Equal($"/weibo.axd?uid=1001&id={statusId}", address);
        Assert.Contains(text, new Browser().Get(address).Html);

        Assert.Contains("操作成功", browser.PostBack("Repeater_UserList$ctl00$Send", "", Fields()).Alerts);
        // A second repost of the same post is refused. The XML holds a status whose repost
        // attribute is the post's id.
        Assert.Contains("不能重复转发", browser.PostBack("Repeater_UserList$ctl00$Send", "", Fields()).Alerts);
        Assert.Contains(Site.Weibo().Root!.Elements("status"), s => (string)s.Attribute("repost")! == statusId);

        Assert.Contains("操作成功", browser.PostBack("Repeater_UserList$ctl00$Favorite", "", Fields()).Alerts);
        Assert.Contains(Site.Weibo().Root!.Elements("favorite"), f => (string)f.Attribute("status")! == statusId);

        // Comment raises no alert, and the page still shows the post.
        Assert.Empty(browser.PostBack("Repeater_UserList$ctl00$Comment", "", Fields()).Alerts);
        Assert.Contains(text[..12], browser.Html);
    }

    [Fact]
    public void APostGoneAtWeiboIsHiddenAtTheNextSignIn()
    {
        var text = OwnText();
        Update(SignIn(), Fields("小明", type: "rd_2", text: text));
        var statusId = StatusOf(text);
        var weibo = Site.Weibo();
        // Setting gone on the status and saving over the site's file makes the next sign-in treat
        // the post as removed.
        weibo.Root!.Elements("status").Single(s => (string)s.Attribute("id")! == statusId).SetAttributeValue("gone", "1");
        weibo.Save(Path.Combine(Site.WebRoot, "App_Data/weibo.xml"));

        var browser = SignIn();

        Assert.DoesNotContain(text[..12], browser.Html);
        // That sign-in sets DELETED to 1, which keeps the post off the page.
        Assert.Equal(1, Site.Sql("SELECT DELETED FROM SHARELOG WHERE STATUS_ID = ?", statusId)[0][0].GetInt32());
    }
}
