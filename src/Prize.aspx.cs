/*
 * Admin list of share-log records with optional filters by user id and exact content, paged newest
 * first, where records can be hidden or shown again. Init_MainPage rebuilds the list from the
 * database on first load, page change and search, and after flag changes, so the grid shows saved
 * state. Flag changes come either in bulk from a comma-separated checkInfoID form value or per row
 * from the repeater's CK_Pass command, which toggles DELETED between 0 and 1.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Activa.CoolStorage;
using Model;
using OTC.Comm;

public partial class siteadmin_Prize : AdminPageBase, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Rows bound on the current page; set by Init_MainPage.
    /// </summary>
    protected int current_count;

    protected LinkButton LBtnHide;
    protected LinkButton LinkButton1;
    protected TextBox txtUserid;
    protected TextBox txtContent;
    protected Button SearchBtn;
    protected Repeater Repeater_UserList;
    protected Wuqi.Webdiyer.AspNetPager pager;
    protected HtmlForm theForm;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            Init_MainPage();
        }
    }

    protected void page1_PageChanged(Object src, Wuqi.Webdiyer.PageChangedEventArgs e)
    {
        pager.CurrentPageIndex = e.NewPageIndex;

        Init_MainPage();
    }

    protected void Init_MainPage()
    {
        // Filter values are cleaned and then passed as parameters, not spliced into the condition.
        // An empty box adds no condition, and " 1 = 1" lets each AND follow.
        string txt_id = StringUtil.ReplaceBadChar(this.txtUserid.Text);
        string txt_content = StringUtil.ReplaceBadChar(this.txtContent.Text);
        StringBuilder s = new StringBuilder();
        CSParameterCollection parameters = new CSParameterCollection();
        s.Append(" 1 = 1");
        if (txt_id != "")
        {
            s.Append(" AND USERID = @userid");
            parameters.Add("@userid", txt_id);
        }
        if (txt_content != "")
        {
            s.Append(" AND SHARECONTENT = @sharecontent");
            parameters.Add("@sharecontent", txt_content);
        }
        CSList<SHARELOG> csSHARELOG = CSObject<SHARELOG, string>.List(s.ToString(), parameters);
        // The whole filtered list is loaded to count it; paging then happens in memory.
        pager.RecordCount = csSHARELOG.Count;
        // Clamps the page when filters shrink the result, e.g. page 5 with only 3 pages becomes
        // page 3.
        if (pager.CurrentPageIndex > pager.PageCount)
        {
            pager.CurrentPageIndex = pager.PageCount;
        }
        pager.CustomInfoText = "总数：<font color=\"blue\"><b>" + pager.RecordCount.ToString() + "</b></font>";
        pager.CustomInfoText += " 总页数：<font color=\"blue\"><b>" + pager.PageCount.ToString() + "</b></font>";
        pager.CustomInfoText += " 当前页：<font color=\"red\"><b>" + pager.CurrentPageIndex.ToString() + "</b></font>";


        // Range is 1-based: with PageSize 10, page 3 starts at item (3-1)*10+1 = 21 and takes 10
        // rows.
        Repeater_UserList.DataSource = csSHARELOG.OrderedBy("INPUTDATE-").Range((pager.CurrentPageIndex - 1) * pager.PageSize + 1, pager.PageSize);
        current_count = csSHARELOG.OrderedBy("INPUTDATE-").Range((pager.CurrentPageIndex - 1) * pager.PageSize + 1, pager.PageSize).Count;
        Repeater_UserList.DataBind();
    }

    protected void LBtnShow_Click(object sender, EventArgs e)
    {
        // checkInfoID holds ids such as "3,7,12"; each one is read and saved separately.
        string checkid = Txt.ReplaceHtmlChar(Request["checkInfoID"]);
        string[] str = checkid.Split(',');
        // The first unparsable id or missing row throws and ends the loop. Rows already saved stay
        // changed, and the failure is shown.
        try
        {
            for (int s = 0; s < str.Length; s++)
            {
                int ID = Convert.ToInt32(str[s]);
                SHARELOG shareLog = CSObject<SHARELOG>.ReadFirst("ID = " + ID);
                shareLog.DELETED = 0;
                shareLog.Save();
            }
            Page.RegisterStartupScript("del", "<script>alert('设置成功');</script>");
        }
        catch
        {
            Page.RegisterStartupScript("del", "<script>alert('设置失败');</script>");
        }
        Init_MainPage();

    }

    /// <summary>
    /// Same steps as the show handler, but DELETED is set to 1, which hides the rows.
    /// </summary>
    protected void LBtnHide_Click(object sender, EventArgs e)
    {
        string checkid = Txt.ReplaceHtmlChar(Request["checkInfoID"]);
        string[] str = checkid.Split(',');
        try
        {
            for (int s = 0; s < str.Length; s++)
            {
                int ID = Convert.ToInt32(str[s]);
                SHARELOG shareLog = CSObject<SHARELOG>.ReadFirst("ID = " + ID);
                shareLog.DELETED = 1;
                shareLog.Save();
            }
            Page.RegisterStartupScript("del", "<script>alert('设置成功');</script>");

        }
        catch
        {
            Page.RegisterStartupScript("del", "<script>alert('设置失败');</script>");
        }
        Init_MainPage();

    }

    protected void OnBtnCommand(object source, CommandEventArgs e)
    {
        // The argument is parsed to int and back to a string for the key lookup, so a non-numeric
        // argument throws before any read.
        int id = Convert.ToInt32(e.CommandArgument.ToString());
        SHARELOG shareLog = CSObject<SHARELOG, string>.Read(id.ToString());
        if (shareLog != null)
        {
            string operation = e.CommandName;
            switch (operation)
            {
                case "CK_Pass":
                    // Any DELETED value other than 1 counts as shown and becomes 1.
                    if (shareLog.DELETED == 1)
                    {
                        shareLog.DELETED = 0;
                    }
                    else
                    {
                        shareLog.DELETED = 1;
                    }
                    // The list is rebuilt only when the save succeeds.
                    if (shareLog.Save())
                    {
                        Alert("设置成功！");
                        Init_MainPage();
                    }
                    else
                        Alert("设置失败！");
                    break;

                default:
                    break;
            }

        }
        else
            Alert("操作失败！");
    }

    protected void OnListDataBound(object sender, RepeaterItemEventArgs e)
    {
        // Header, footer and separator items carry no data item and are skipped.
        if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
        {
            SHARELOG shareLog = (SHARELOG)e.Item.DataItem;
            LinkButton ckPass = (LinkButton)e.Item.FindControl("CK_Pass");
            // DELETED 1 gets the hidden label and anything else the shown label. SEND_TYPE "1"
            // marks the preset tip and anything else user-written text.
            ckPass.Text = shareLog.DELETED == 1 ? "已屏蔽" : "已显示";
            Label sendType = (Label)e.Item.FindControl("txtType");
            sendType.Text = shareLog.SEND_TYPE == "1" ? "默认秘籍" : "自己填写";
        }
    }

    /// <summary>
    /// Search rebuilds the list from the current text boxes and keeps the pager's page unless it
    /// now exceeds the page count.
    /// </summary>
    protected void btnSearch_Click(object sender, EventArgs e)
    {
        Init_MainPage();
    }

    protected string SendType(object obj)
    {
        string result = "";
        if (obj != null)
        {
            SHARELOG outResult = CSObject<SHARELOG, string>.Read(obj.ToString());
            if (outResult != null)
            {
                if (outResult.SEND_TYPE == "1")
                {
                }
            }

        }
        return result;
    }
}
