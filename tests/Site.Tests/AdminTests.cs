/*
 * Drives the site's admin pages through Browser against the single Site instance shared by the
 * site collection. It covers sign-in, the frame index and its menu, and logout. It also covers the
 * post list with paging, search and hiding, the question list, blocked private folders and the
 * validation-code images. Rows are inserted straight into the database with Site.Sql and found
 * again by a random user name.
 */
using System.Text.RegularExpressions;

namespace Site.Tests;

[Collection("site")]
public class AdminTests
{
    /// <summary>
    /// Pages that need a signed-in admin answer with a script that moves the top frame to the login
    /// page, not with a redirect status.
    /// </summary>
    private const string ToLogin = "top.location.href='/siteadmin/login.aspx'";

    /// <summary>
    /// The login button is an image button, so the post carries btnLogin.x and btnLogin.y click
    /// coordinates as a browser would.
    /// </summary>
    private static Browser Login(string password = "PASSWORD_PLACEHOLDER")
        => new Browser().Get("/siteadmin/login.aspx").Post(("txtusername", "siteadmin"), ("txtpwd", password), ("btnLogin.x", "1"), ("btnLogin.y", "1"));

    [Theory]
    [InlineData("Prize.aspx")]
    [InlineData("list.aspx")]
    [InlineData("admin_Index.aspx")]
    public void AdminPagesSendToLoginWithoutSignIn(string page)
    {
        var html = new Browser().Get("/siteadmin/" + page).Html;
        Assert.Contains(ToLogin, html);
        // Without a form, none of the page's controls reach an anonymous visitor.
        Assert.DoesNotContain("<form", html);
    }

    [Fact]
    public void LoginChecksThePasswordAndReachesTheAdminIndexWithItsMenu()
    {
        // A wrong password is answered with an alert. The right one gets a script that moves to
        // admin_Index.aspx, and the same Browser keeps the session cookie for the pages after it.
        Assert.Contains("登录失败，请重新输入！", Login("wrong").Alerts);
        var browser = Login();
        Assert.Contains("location.href='admin_Index.aspx'", browser.Html);

        var index = browser.Get("/siteadmin/admin_Index.aspx").Html;
        Assert.Contains("<frame src=\"left.aspx\"", index);
        Assert.Contains("<frame src=\"Prize.aspx\"", index);
        var menu = browser.Get("/siteadmin/left.aspx").Html;
        Assert.All(new[] { "Prize.aspx", "list.aspx", "logout.aspx" }, link => Assert.Contains($"href=\"{link}\"", menu));
    }

    [Fact]
    public void LogoutSignsTheAdminOut()
    {
        var browser = Login();
        Assert.Contains("已经成功退出", browser.Get("/siteadmin/logout.aspx").Html);
        Assert.Contains(ToLogin, browser.Get("/siteadmin/Prize.aspx").Html);
    }

    [Fact]
    public void PrizeListsPagesSearchesAndShowsOrHidesPosts()
    {
        var user = "u" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Twelve posts with far-future times sort ahead of other rows, with seconds 01 to 12
            // so that post 12 is the newest.
            for (var i = 1; i <= 12; i++)
            {
                Site.Sql("INSERT INTO SHARELOG (STATUS_ID, USERID, SHARECONTENT, SEND_TYPE, INPUTDATE) VALUES ('0', ?, ?, '1', ?)", user, "内容" + i, $"2098-01-01 00:00:{i:00}");
            }
            int Id(int i) => Site.Sql("SELECT ID FROM SHARELOG WHERE USERID = ? AND SHARECONTENT = ?", user, "内容" + i)[0][0].GetInt32();
            int Deleted(int i) => Site.Sql("SELECT DELETED FROM SHARELOG WHERE ID = ?", Id(i))[0][0].GetInt32();
            IEnumerable<string> Shown(Browser b) => Regex.Matches(b.Html, "<td>(内容\\d+)</td>").Select(m => m.Groups[1].Value);
            (string, string)[] Search(string id = "", string content = "") => [("txtUserid", id), ("txtContent", content)];

            var browser = Login().Get("/siteadmin/Prize.aspx");
            // The first page holds ten rows, newest first: posts 12 down to 3.
            Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => "内容" + i), Shown(browser));
            Assert.Contains("默认秘籍", browser.Html);

            // Search() posts both search fields empty, which lists all posts. Page 2 then starts
            // with the remaining two, 2 and then 1.
            Assert.Equal(["内容2", "内容1"], Shown(browser.PostBack("pager", "2", Search())).Take(2));

            browser.Post([("SearchBtn", "搜索"), .. Search(id: user)]);
            // A search by user id finds all twelve posts, as the total count shows.
            Assert.Contains("总数：<font color=\"blue\"><b>12</b>", browser.Html);
            browser.Post([("SearchBtn", "搜索"), .. Search(content: "内容5")]);
            Assert.Equal(["内容5"], Shown(browser));

            Assert.Contains("已显示", browser.Html);
            // ctl00 is the first and only row of the search. Its checkbox toggles DELETED: the
            // first postback sets it to 1, the second sets it back to 0, and the label beside the
            // row follows.
            Assert.Contains("设置成功！", browser.PostBack("Repeater_UserList$ctl00$CK_Pass", "", Search(content: "内容5")).Alerts);
            Assert.Equal(1, Deleted(5));
            Assert.Contains("已屏蔽", browser.Html);
            browser.PostBack("Repeater_UserList$ctl00$CK_Pass", "", Search(content: "内容5"));
            Assert.Equal(0, Deleted(5));

            // checkInfoID is posted once per ticked row. LBtnHide sets DELETED to 1 on those rows
            // only, so post 3 stays 0. LinkButton1 then sets them back to 0.
            browser.PostBack("LBtnHide", "", [("checkInfoID", Id(1).ToString()), ("checkInfoID", Id(2).ToString()), .. Search()]);
            Assert.Equal((1, 1, 0), (Deleted(1), Deleted(2), Deleted(3)));
            browser.PostBack("LinkButton1", "", [("checkInfoID", Id(1).ToString()), ("checkInfoID", Id(2).ToString()), .. Search()]);
            Assert.Equal((0, 0), (Deleted(1), Deleted(2)));
        }
        finally
        {
            // Deleting by the random user id removes only this test's rows, even after a failure.
            Site.Sql("DELETE FROM SHARELOG WHERE USERID = ?", user);
        }
    }

    [Fact]
    public void QuestionListShowsTheQuestionText()
    {
        var user = "q" + Guid.NewGuid().ToString("N")[..8];
        // Only the question number is stored. The list page shows the matching question text for
        // number 2.
        Site.Sql("INSERT INTO QUESTION (QUESTIONID, USERNAME, POSTTIME) VALUES ('2', ?, '2097-05-06 07:08:09')", user);

        var browser = Login().Get("/siteadmin/list.aspx");

        // \s* allows whitespace between the cells of the row.
        Assert.Matches($"{user}</td>\\s*<td>你挤车用时多久？</td>\\s*<td>2097-05-06 07:08:09</td>", browser.Html);

        // The search button lists the questions again, with one added since.
        Site.Sql("INSERT INTO QUESTION (QUESTIONID, USERNAME, POSTTIME) VALUES ('2', ?, '2098-05-06 07:08:09')", user + "b");
        // Post re-sends the page's hidden state, so the search reply is the same list read again,
        // now including the new row.
        Assert.Contains(user + "b</td>", browser.Post([("SearchBtn", "搜索")]).Html);
    }

    [Theory]
    [InlineData("/App_Data/site.db")]
    [InlineData("/bin/Web.dll")]
    [InlineData("/obj/run/nginx.conf")]
    public void TheSitesPrivateFoldersAreNotServed(string path)
    {
        // Files under App_Data, bin and obj answer 403 instead of their content.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, new Browser().GetRaw(path).StatusCode);
    }

    [Theory]
    [InlineData("ValidCodeLog.aspx")]
    [InlineData("ValidCodeLog2.aspx")]
    public void ValidCodeIsAJpeg(string page)
    {
        var response = new Browser().GetRaw("/siteadmin/" + page);
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
        // FF D8 is the JPEG start-of-image marker, so the body is checked as well as the header.
        Assert.Equal([0xFF, 0xD8], response.Content.ReadAsByteArrayAsync().Result[..2]);
    }
}
