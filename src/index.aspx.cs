/*
 * Public campaign page that signs the visitor in through the Sina API OAuth flow and stores the
 * user in SHN_USER and the session. It fills three follower drop-downs, posts messages mentioning
 * the chosen followers, logs each post in SHARELOG and shows the six newest visible logs. Sign-in
 * spans two requests: sinaButton_Click stores a request token in Session and redirects to the
 * provider, and the callback returns here with oauth_verifier, where Page_Load trades it for an
 * access token. After sign-in, MemberPage.CurrentInfo supplies the tokens that most later API
 * calls use, so handlers check it for null first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using Sina.Api;
using Activa.CoolStorage;
using Model;
using OTC.Comm;



public partial class index : MemberPage, System.Web.SessionState.IRequiresSessionState
{
    #region 参数配置
    //回调APP URL
    protected string app_url = System.Configuration.ConfigurationManager.AppSettings["app_url"].ToString();
    //微话题ID
    protected string event_id = System.Configuration.ConfigurationManager.AppSettings["event_id"].ToString();

    #endregion


    /// <summary>
    /// Separator for the "userid&amp;statusid" argument of the Url command.
    /// </summary>
    protected const string and = "&";
    /// <summary>
    /// Set to "ok" after a successful post. Session["sendmessage"] keeps the same flag across
    /// requests and is cleared on a first load without a callback.
    /// </summary>
    protected string send_ok = "";
    /// <summary>
    /// "yes" when the request carries an oauth_token query value, as on a return from the provider;
    /// empty otherwise.
    /// </summary>
    protected string isfirstvisit = "";
    /// <summary>
    /// Kept per request, so a concurrent login cannot overwrite another user's userid before
    /// BindDropDownList reads it.
    /// </summary>
    protected string username = "";
    /// <summary>
    /// Set from the verified account in Page_Load and used as the owner of the follower list.
    /// </summary>
    protected string userid = "";
    /// <summary>
    /// The follower cursor starts at -1 on each request, so every login pages from the first page.
    /// </summary>
    protected string cursor = "-1";

    protected ImageButton sinaButton;
    protected DropDownList dr_list1;
    protected DropDownList dr_list2;
    protected DropDownList dr_list3;
    protected RadioButton rd_1;
    protected DropDownList dr_option;
    protected RadioButton rd_2;
    protected TextBox statusText;
    protected ImageButton update;
    protected Repeater Repeater_UserList;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {

            isfirstvisit = (StringUtil.GetQuery("oauth_token") == "") ? "" : "yes";

            if (!Page.IsPostBack)
            {               
                // Starts in preset-tip mode; Init_MainPage then enables dr_option and disables the
                // free-text box.
                rd_1.Checked = true;
                // update_Click treats this empty-valued placeholder as no follower chosen.
                dr_list1.Items.Insert(0, new ListItem("请@您的粉丝", ""));
                dr_list2.Items.Insert(0, new ListItem("请@您的粉丝", ""));
                dr_list3.Items.Insert(0, new ListItem("请@您的粉丝", ""));

                // Only the provider callback carries oauth_verifier, and the request token must
                // still be in Session from ConnectSina. Without both, the visitor is treated as
                // signed out.
                if ((Request["oauth_verifier"] != null) && Session["oauth_token"] != null && Session["oauth_token_secret"] != null)
                {
                    SinaApiService sinaApi = new SinaApiService();
                    sinaApi.token = Session["oauth_token"].ToString();
                    sinaApi.tokenSecret = Session["oauth_token_secret"].ToString();
                    sinaApi.Verifier = Request["oauth_verifier"].ToString();
                    // Exchanges the request token and verifier for an access token, then replaces
                    // the session pair with the access pair.
                    sinaApi.AccessTokenGet();

                    Session["oauth_token"] = sinaApi.token;
                    Session["oauth_token_secret"] = sinaApi.tokenSecret;

                    string rt = sinaApi.friendships_create(event_id);//互相关注微话题用户
                    
                    //用户信息插入数据库
                    SHN_USER shnUser;

                    User user = sinaApi.account_verify_credentials();

                    username = user.name;
                    userid = user.id.ToString();
                    // Reuses the row with this USERID, so a returning user gets fresh tokens and
                    // profile data instead of a second row.
                    shnUser = CSObject<SHN_USER>.ReadFirst("USERID = " + userid);
                    if (shnUser == null)
                    {
                        shnUser = CSObject<SHN_USER>.New();
                    }
                    shnUser.USERID = userid;
                    shnUser.USERNAME = username;
                    shnUser.IP = StringUtil.GetUserIP();
                    shnUser.TOKEN = sinaApi.token;
                    shnUser.TOKEN_SECRET = sinaApi.tokenSecret;
                    shnUser.PHOTO = user.profile_image_url;
                    shnUser.Save();

                    // Later handlers read the tokens from this session copy, not from the
                    // database.
                    MemberPage.CurrentInfo = shnUser;

                    // Must come after the CurrentInfo assignment, because checkIsDeleted reads its
                    // tokens from there.
                    BindDropDownList(sinaApi);//获得认证过的用户粉丝列表
                    checkIsDeleted();
                }
                else
                {
                    // Any first load without a callback signs the user out of this page's session
                    // state.
                    MemberPage.CurrentInfo = null;
                    Session.Remove("sendmessage");
                }
                //首页发布
                Init_MainPage();


            }
        }
        catch
        {
            // A failure during the OAuth exchange sends the visitor back to a clean index page;
            // a failure there is shown, not retried.
            if (Request["oauth_verifier"] == null)
            {
                throw;
            }
            Response.Redirect("index.aspx");
        }
    }

    /// <summary>
    /// Makes one API call per visible log with the signed-in user's tokens and hides the rows whose
    /// post is reported gone. Requires CurrentInfo to be set, which Page_Load does just before
    /// calling it.
    /// </summary>
    protected void checkIsDeleted()
    {
        StringBuilder s = new StringBuilder();
        s.Append(" 1 = 1 and DELETED = 0");
        CSList<SHARELOG> csSHARELOG = CSObject<SHARELOG, string>.List(s.ToString());

        // listObj only collects the status ids as they are checked.
        string[] listObj = new string[csSHARELOG.Count];
        for (int i = 0; i < csSHARELOG.Count; i++)
        {
            // A new service object is built for each row, with the same tokens.
            SinaApiService sinaApi = new SinaApiService();
            sinaApi.token = MemberPage.CurrentInfo.TOKEN;
            sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;
            listObj[i] = csSHARELOG[i].STATUS_ID;
            //证明存在该微博 返回0 证明已删除
            string code = sinaApi.get_statuses_user_url(listObj[i]);
            if (code.ToString() == "0")
            {
                csSHARELOG[i].DELETED = 1;
                csSHARELOG[i].Save();
            }


        }
    }

    /// <summary>
    /// 用户转发记录
    /// </summary>
    protected void Init_MainPage()
    {
        // Keeps the two input modes exclusive: a preset tip through dr_option or free text through
        // statusText.
        if (rd_1.Checked)
        {
            dr_option.Enabled = true;
            statusText.Enabled = false;
        }
        else
        {
            dr_option.Enabled = false;
            statusText.Enabled = true;
        }
        StringBuilder s = new StringBuilder();
        s.Append(" 1 = 1 and DELETED = 0");
        CSList<SHARELOG> csSHARELOG = CSObject<SHARELOG, string>.List(s.ToString());
        int count = csSHARELOG.Count;

        int top = 6;
        int take = 6;
        if (count < 6)
        {
            top = count;
            take = count;
        }

        // The list is queried again and sorted newest first; Range(1, 6) asks for six rows
        // starting at item 1.
        CSList<SHARELOG> csNew = CSObject<SHARELOG, string>.List(s.ToString()).OrderedBy("INPUTDATE-").Range(1, 6);

        
        Repeater_UserList.DataSource = csNew;
        Repeater_UserList.DataBind();
    }

    /// <summary>
    /// 将已查不到的微博标记为已删除
    /// </summary>
    protected void CheckShareLog()
    {
        // Reads its tokens from CurrentInfo, so it needs a signed-in session. It walks the visible
        // rows newest first and calls statuses_show once per row, treating a null result as a
        // removed post.
        SinaApiService sinaApi = new SinaApiService();
        sinaApi.token = MemberPage.CurrentInfo.TOKEN;
        sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;
        StringBuilder s = new StringBuilder();
        s.Append(" 1 = 1 and DELETED = 0");
        CSList<SHARELOG> csSHARELOG = CSObject<SHARELOG, string>.List(s.ToString());
        int count = csSHARELOG.Count;

        CSList<SHARELOG> csSHARELOGS = CSObject<SHARELOG, string>.List(s.ToString()).OrderedBy("INPUTDATE-");

        for (int i = 0; i < count; i++)
        {
            if (sinaApi.statuses_show(csSHARELOGS[i].STATUS_ID)== null)
            {
                csSHARELOGS[i].DELETED = 1;
                csSHARELOGS[i].Save();
            }

        }



    }

    protected void BindDropDownList(SinaApiService service)
    {
        String Result = service.friend_timeline();
        DataTable dt = new DataTable();

        List<User> users = new List<User>();
        String nCursor = "";

        // Pages through followers 100 at a time: cursor starts at "-1", each call hands back the
        // next cursor in nCursor, and "0" ends the loop. For example, 250 followers would take
        // three calls.
        do
        {
            users = service.statuses_followers(userid, 100, cursor, ref nCursor);
            cursor = nCursor;
            // The single name column is added once, on the first pass.
            if (dt.Columns.Count < 1)
            {
                dt.Columns.Add("name");
            }
            foreach (User mem in users)
            {
                DataRow dr = dt.NewRow();
                dr["name"] = mem.name;
                dt.Rows.Add(dr);
            }
        }
        while (nCursor != "0");

        // One table feeds all three lists, with the follower name as both text and value, so
        // SelectedValue later is the name to mention.
        dr_list1.DataSource = dt;//绑定粉丝
        dr_list1.DataTextField = "name";
        dr_list1.DataValueField = "name";
        dr_list1.DataBind();

        dr_list2.DataSource = dt;//绑定粉丝
        dr_list2.DataTextField = "name";
        dr_list2.DataValueField = "name";
        dr_list2.DataBind();


        dr_list3.DataSource = dt;//绑定粉丝
        dr_list3.DataTextField = "name";
        dr_list3.DataValueField = "name";
        dr_list3.DataBind();

        // DataBind replaces the items, which drops the placeholder added in Page_Load, so it is
        // inserted again at index 0.
        dr_list1.Items.Insert(0, new ListItem("请@您的粉丝", ""));
        dr_list2.Items.Insert(0, new ListItem("请@您的粉丝", ""));
        dr_list3.Items.Insert(0, new ListItem("请@您的粉丝", ""));
    }

    /// <summary>
    /// 连接新浪微博
    /// </summary>
    protected void ConnectSina()
    {
        SinaApiService sinaApi = new SinaApiService();
        //1.获取申请信息 
        sinaApi.RequestTokenGet();

        //2.获取用户授权
        string url = sinaApi.AuthorizationGet();

        // The request token pair must last through the round trip; Page_Load reads it back when
        // the provider returns with oauth_verifier.
        Session["oauth_token"] = sinaApi.token;
        Session["oauth_token_secret"] = sinaApi.tokenSecret;
        // The callback points back to this page under app_url; Redirect ends the current request.
        Response.Redirect(url + "&oauth_callback=" + app_url + "/index.aspx");
    }

    protected void sinaButton_Click(object sender, ImageClickEventArgs e)
    {
        ConnectSina();
    }

    protected void update_Click(object sender, ImageClickEventArgs e)
    {
        SinaApiService sinaApi = new SinaApiService();
        if (MemberPage.CurrentInfo != null)
        {
            sinaApi.token = MemberPage.CurrentInfo.TOKEN;
            sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN;
            string fens1string = dr_list1.SelectedValue;
            string fens2string = dr_list2.SelectedValue;
            string fens3string = dr_list3.SelectedValue;
            string statusText = StringUtil.ReplaceBadChar(this.statusText.Text);
            string dr_option = StringUtil.ReplaceBadChar(this.dr_option.SelectedValue);


            // Checks run in order and the first failing one shows its alert: no follower, a
            // follower picked twice, no tip in preset mode, no text in free mode. Example: A, A,
            // empty fails as a duplicate, while A, empty, B passes.
            if (fens1string == "" && fens2string == "" && fens3string == "")
            {
                Jscript.ShowAlert(this.Page, "请选择粉丝");
            }
            else if (((fens1string != "" && fens2string != "" && fens1string == fens2string) || (fens1string != "" && fens3string != "" && fens1string == fens3string) || (fens2string != "" && fens3string != "" && fens2string == fens3string)))
            {
                Jscript.ShowAlert(this.Page, "请不要选择重复的粉丝");

            }
            else if (dr_option == "" && rd_1.Checked)
            {
                Jscript.ShowAlert(this.Page, "请选择秘籍");

            }
            else if (statusText == "" && rd_2.Checked)
            {
                Jscript.ShowAlert(this.Page, "请填写内容");
            }
            else
            {
                //发送微博消息
                if (fens1string != "")
                {
                    // One post per chosen follower, so one click makes up to three posts and three
                    // log rows.
                    SendMessage(fens1string);
                }
                if (fens2string != "")
                {
                    SendMessage(fens2string);
                }
                if (fens3string != "")
                {
                    SendMessage(fens3string);
                }
                // Rebuilds the six-newest list so the new posts appear at once.
                Init_MainPage();
            }
        }
        else
        {
            Jscript.ShowAlert(this.Page, "请先登陆新浪微博");

        }
    }

    protected void SendMessage(string fens)//微话题用户
    {

        try
        {
            if (MemberPage.CurrentInfo != null)
            {
                SinaApiService sinaApi = new SinaApiService();
                sinaApi.token = MemberPage.CurrentInfo.TOKEN;
                sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;

                // Mode 1 is the preset tip from dr_option; mode 2 is the free-text box.
                string dr_option = (rd_1.Checked) ? "1" : "2";//秘籍类型
                string sendcontent = StringUtil.ReplaceBadChar(this.dr_option.SelectedValue);
                string Result = "";

                string topicUrl = app_url + "/index.aspx";//微话题
                string startString = " 挤车也是体力活，传授你个挤车秘籍：";//微话题前内容
                string endString = " 你够强健吗？快来参加伊利营养舒化奶#挤车微挑战# " + topicUrl;//微话题后

                //本地记录转发记录
                SHARELOG shareLog = CSObject<SHARELOG>.New();
                // In preset mode the posted tip is the dr_option value itself. Free mode swaps in
                // the text box and sets MIJI_OPTION to "0".
                if (dr_option == "1")
                {
                    shareLog.SEND_TYPE = "1";

                }
                else
                {
                    sendcontent = StringUtil.ReplaceBadChar(this.statusText.Text);
                    shareLog.SEND_TYPE = "2";
                    shareLog.MIJI_OPTION = "0";//秘籍选项
                }

                //新浪微写博消息发布内容
                string allString = startString + sendcontent + endString;

                // A non-null result is stored as STATUS_ID, which checkIsDeleted checks later.
                Result = sinaApi.statuses_update_to(MemberPage.CurrentInfo.USERNAME, allString, fens);
                //发布失败返回NULL 内容重复 IP重复
                if (Result != null)
                {
                    shareLog.STATUS_ID = Result;
                    shareLog.USERID = MemberPage.CurrentInfo.USERID;
                    shareLog.USERNAME = MemberPage.CurrentInfo.USERNAME;
                    shareLog.TOKEN = MemberPage.CurrentInfo.TOKEN;
                    shareLog.TOKEN_SECRET = MemberPage.CurrentInfo.TOKEN_SECRET;
                    shareLog.PHOTO = MemberPage.CurrentInfo.PHOTO;
                    shareLog.IP = StringUtil.GetUserIP();

                    // FENS records which follower was mentioned, one row per follower.
                    shareLog.FENS = fens;
                    shareLog.SHARECONTENT = allString;
                    shareLog.Save();


                    send_ok = "ok";
                    // The session flag lasts past this request, unlike send_ok.
                    Session["sendmessage"] = "ok";
                }
                else
                {
                    Jscript.ShowAlert(this.Page, "不能重复发布");
                } 
                
            }
            else
            {
                Jscript.ShowAlert(this.Page, "请先登陆新浪微博");

            }

        }
        catch
        {
            // Any failure, in the API call or the save, shows one generic alert. Posts already
            // made for earlier followers in the same click stay in place.
            Jscript.ShowAlert(this.Page, "数据保存失败");
        }

    }

    /// <summary>
    /// Stores a comment row with the signed-in user's details and refreshes the list. Without a
    /// signed-in user it starts sign-in instead, which redirects.
    /// </summary>
    protected void SaveComment(string status_id, string comment_id, string content)
    {
        try
        {
            if (MemberPage.CurrentInfo != null)
            {
                SinaApiService sinaApi = new SinaApiService();


                COMMENTS comment = CSObject<COMMENTS>.New();
                comment.STATUS_ID = status_id;
                comment.COMMENT_ID = comment_id;
                comment.USERID = MemberPage.CurrentInfo.USERID;
                comment.USERNAME = MemberPage.CurrentInfo.USERNAME;
                comment.TOKEN = MemberPage.CurrentInfo.TOKEN;
                comment.TOKEN_SECRET = MemberPage.CurrentInfo.TOKEN_SECRET;
                comment.PHOTO = MemberPage.CurrentInfo.PHOTO;
                comment.IP = StringUtil.GetUserIP();
                comment.COMMENT = content;
                comment.Save();

                Init_MainPage();
            }
            else
            {
                ConnectSina();
            }

        }
        catch
        {
            Jscript.ShowAlert(this.Page, "数据保存失败");
        }
    }

    protected string GetMiji(string mid)
    {
        XmlDocument doc = new XmlDocument();
        // With XmlResolver null, loading fetches no external entities or DTDs.
        doc.XmlResolver = null;
        doc.Load(Server.MapPath("ThreeMiji.xml"));
        XmlNodeList nodeList = doc.GetElementsByTagName("item");

        // mid is 1-based: "2" picks the second child of the first item element. A non-numeric or
        // out-of-range mid throws.
        string sResult = nodeList[0].ChildNodes[int.Parse(mid) - 1].InnerText;
        return sResult;
    }

    /// <summary>
    /// 截取文本的前30个
    /// </summary>
    /// <param name="obj">取得文本object</param>
    /// <returns></returns>
    protected string CutTitle(object obj)
    {
        // A null obj gives an empty string.
        string sResult = Convert.ToString(obj);
        // Non-null values are cut by StringUtil to 30 and get "。。。" appended whatever their
        // length.
        if (obj != null)
        {
            sResult = StringUtil.CutTitle(sResult, 30) + "。。。";
        }

        return sResult;
    }


    protected void OnBtnCommand(object source, CommandEventArgs e)
    {
        string s = e.CommandArgument.ToString();

        SinaApiService sinaApi = new SinaApiService();
        // Every command needs a signed-in user; without one an alert is shown and the list is not
        // rebuilt.
        if (MemberPage.CurrentInfo != null)
        {

        }
        else
        {
            Jscript.ShowAlert(this.Page, "请先登录你的微博");
            return;
        }
        string operation = e.CommandName;
        switch (operation)
        {
            //根据UID和微博 ID查看微博内容页url地址
            case "Url":
                // The argument is "userid&statusid", so splitting on '&' turns "12&34" into "12"
                // and "34". A missing part throws inside the try and shows the not-found alert.
                string[] arrayID = s.Split(and.ToCharArray());
                try
                {
                    string result = sinaApi.get_statuses_user_url(arrayID[0], arrayID[1]);
                    Page.RegisterStartupScript("js", "<script>window.open('" + result + "','_blank');</script>");
                }
                catch
                {
                    Jscript.ShowAlert(this.Page, "找不到微博");
                }
                break;
            case "Send":
                sinaApi.token = MemberPage.CurrentInfo.TOKEN;
                sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;
                // Reposts the status id in the argument; a null result means the repost was
                // refused.
                string result1 = sinaApi.statuses_repost(s);
                if (result1 != null)
                {
                    //返回消息提示转发成功 但未做转发记录 因为在发布消息时转发记录已存
                    Jscript.ShowAlert(this.Page, "操作成功");
                }
                else
                {
                    Jscript.ShowAlert(this.Page, "不能重复转发");
                }
                break;
            //收藏
            case "Favorite":
                sinaApi.token = MemberPage.CurrentInfo.TOKEN;
                sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;
                string result2 = sinaApi.create_favorite_messages(s);
                if (result2 != null)
                {
                    Jscript.ShowAlert(this.Page, "操作成功");
                }
                else
                {
                    Jscript.ShowAlert(this.Page, "请重新登陆微博");
                }
                break;
            //评论
            case "Comment":
                sinaApi.token = MemberPage.CurrentInfo.TOKEN;
                sinaApi.tokenSecret = MemberPage.CurrentInfo.TOKEN_SECRET;
                // Stores the status id in Session for a later comment request; nothing is sent
                // here.
                Session["reply_status_id"] = s;
                break;
            default: break;
        }

        // After the switch the list is rebuilt for any command, known or not.
        Init_MainPage();
    }

    protected void GetUrl(object userid, object statusid)
    {

        // Both values are required; if either is null, the not-found alert is shown.
        if (!(userid == null || statusid == null))
        {
            string userids = userid.ToString();
            string statuss = statusid.ToString();
            SinaApiService sinaApi = new SinaApiService();

            string geturl_string = sinaApi.get_statuses_user_url(userids, statuss);

        }
        else
        {
            Jscript.ShowAlert(this.Page, "找不到微博");
        }
    }
}
