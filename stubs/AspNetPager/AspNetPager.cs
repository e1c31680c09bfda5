// Stand-in for the AspNetPager control (Wuqi.Webdiyer), which no registry serves: only the members
// the admin pages use. It renders the info text and a postback link per page and raises PageChanged.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Wuqi.Webdiyer
{
    public class PageChangedEventArgs : EventArgs
    {
        public PageChangedEventArgs(int newPageIndex)
        {
            NewPageIndex = newPageIndex;
        }

        public int NewPageIndex { get; private set; }
    }

    public delegate void PageChangedEventHandler(object src, PageChangedEventArgs e);

    public class AspNetPager : WebControl, IPostBackEventHandler
    {
        public event PageChangedEventHandler PageChanged;

        public int RecordCount
        {
            get { return (int)(ViewState["RecordCount"] ?? 0); }
            set { ViewState["RecordCount"] = value; }
        }

        public int PageSize
        {
            get { return (int)(ViewState["PageSize"] ?? 10); }
            set { ViewState["PageSize"] = value; }
        }

        /// <summary>
        /// 1-based, kept across postbacks, never below 1.
        /// </summary>
        public int CurrentPageIndex
        {
            get { return (int)(ViewState["CurrentPageIndex"] ?? 1); }
            set { ViewState["CurrentPageIndex"] = Math.Max(1, value); }
        }

        public int PageCount
        {
            get { return (RecordCount + PageSize - 1) / PageSize; }
        }

        public string CustomInfoText
        {
            get { return (string)ViewState["CustomInfoText"] ?? string.Empty; }
            set { ViewState["CustomInfoText"] = value; }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            Page.ClientScript.ValidateEvent(UniqueID, eventArgument);
            if (PageChanged != null)
                PageChanged(this, new PageChangedEventArgs(int.Parse(eventArgument)));
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<span class=\"info\">" + CustomInfoText + "</span> ");
            for (int i = 1; i <= PageCount; i++)
            {
                if (i == CurrentPageIndex)
                    writer.Write("<span class=\"current\">" + i + "</span> ");
                else
                    writer.Write("<a href=\"" + Page.ClientScript.GetPostBackClientHyperlink(this, i.ToString(), true) + "\">" + i + "</a> ");
            }
        }
    }
}
