/*
 * Lists QUESTION records in a repeater one pager page at a time, sorted by the "POSTTIME-"
 * expression. The first load, each page change and each search click all rebuild the page through
 * Init_MainPage. That method reloads the full list, updates the pager and binds only the current
 * slice. GetQuestion and GetCollectedAnswer turn stored numbers into text read from
 * ../Question.xml.
 */
using System;
using System.Xml;

using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Activa.CoolStorage;
using Model;

public partial class siteadmin_Question_list : AdminPageBase, IRequiresSessionState
{
    protected int current_count;
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            this.Init_MainPage();
        }
    }
    protected void page1_PageChanged(object src, Wuqi.Webdiyer.PageChangedEventArgs e)
    {
        // The new index must be stored before the rebuild, because Init_MainPage slices the list
        // by CurrentPageIndex.
        this.pager.CurrentPageIndex = e.NewPageIndex;
        this.Init_MainPage();
    }
    protected void Init_MainPage()
    {
        System.Text.StringBuilder s = new System.Text.StringBuilder();
        s.Append(" 1 = 1");

        CSList<QUESTION> csQUESTION = CSObject<QUESTION, string>.List(s.ToString());
        this.pager.RecordCount = csQUESTION.Count;
        // Pulls the index back into range when the record count has shrunk; for example, asking
        // for page 5 when there are now 3 pages shows page 3.
        if (this.pager.CurrentPageIndex > this.pager.PageCount)
        {
            this.pager.CurrentPageIndex = this.pager.PageCount;
        }
        pager.CustomInfoText = "总数：<font color=\"blue\"><b>" + pager.RecordCount.ToString() + "</b></font>";
        pager.CustomInfoText += " 总页数：<font color=\"blue\"><b>" + pager.PageCount.ToString() + "</b></font>";
        pager.CustomInfoText += " 当前页：<font color=\"red\"><b>" + pager.CurrentPageIndex.ToString() + "</b></font>";

        // The start position is computed as 1-based: page 3 with a PageSize of 10 starts at record
        // 21 and takes up to 10 records.
        this.Repeater_UserList.DataSource = csQUESTION.OrderedBy("POSTTIME-").Range((this.pager.CurrentPageIndex - 1) * pager.PageSize + 1, pager.PageSize);
        // The last page can hold fewer than PageSize rows, so the count is taken from the slice
        // itself.
        this.current_count = csQUESTION.OrderedBy("POSTTIME-").Range((this.pager.CurrentPageIndex - 1) * pager.PageSize + 1, pager.PageSize).Count;
        this.Repeater_UserList.DataBind();
    }
    protected void btnSearch_Click(object sender, EventArgs e)
    {
        this.Init_MainPage();
    }
    protected string GetQuestion(object obj)
    {
        string str = obj != null ? obj.ToString() : "";
        if (obj != null)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Server.MapPath("../Question.xml"));
            XmlNodeList itemList = doc.GetElementsByTagName("item");
            // A stored value n selects child n-1 of the first item element, so 1 gives child 0;
            // text that is not numeric makes int.Parse throw.
            str = itemList[0].ChildNodes[int.Parse(str) - 1].InnerText;
            return str;
        }
        else
            return str;
    }
    protected string GetCollectedAnswer(string qid)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(Server.MapPath("../Question.xml"));
        XmlNodeList itemList = doc.GetElementsByTagName("item");
        // The offset of 14 maps qid 14 to child 0 and qid 15 to child 1 of the first item element.
        string answer = itemList[0].ChildNodes[int.Parse(qid) - 14].InnerText;
        return answer;
    }
}
