/*
 * Gates admin pages: before normal load processing runs, a session without the admin flag gets a
 * login-redirect script and the response ends.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OTC.Comm;

public class AdminPageBase : MemberPage
{
    protected override void OnLoad(EventArgs e)
    {
        if (!IsAdminLogin)
        {
            Response.Write("<script>alert('请您登录。');top.location.href='/siteadmin/login.aspx';</script>");
            Response.End();
        }
        base.OnLoad(e);
    }
}
