/*
 * Handles the admin sign-in form. The login button leads to CheckUsername, which compares the
 * trimmed name and password typed into the form with one fixed pair. On a match it sets the admin
 * flags and redirects by script; otherwise it alerts and reloads the form.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Model;
using Activa.CoolStorage;
using System.Web.SessionState;

public partial class siteadmin_login : MemberPage, IRequiresSessionState
{
    protected void Page_Load(object sender, EventArgs e)
    {
    }
    private void CheckUsername(string str_username, string str_password)
    {
        // The name is lowercased before comparing, so differences in case are ignored, while the
        // password is compared exactly as typed after trimming.
        string username = txtusername.Text.Trim().ToLower();
        string userpassword = txtpwd.Text.Trim();
        if ((username == "siteadmin") && (userpassword == "PASSWORD_PLACEHOLDER"))
        {
            MemberPage.IsAdminLogin = true;
            Session["admin"] = "ok";
            Response.Write("<script>location.href='admin_Index.aspx';</script>");
        }
        else
        {
            Response.Write("<script>alert('登录失败，请重新输入！');location.href='login.aspx';</script>");
        }
    }

    protected void btnLogin_Click(object sender, ImageClickEventArgs e)
    {
        string username = txtusername.Text.Trim();
        string userpassword = txtpwd.Text.Trim();

        CheckUsername(username, userpassword);
    }
}
