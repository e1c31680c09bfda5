using System.Web.UI.WebControls;

public partial class siteadmin_login
{
    protected TextBox txtusername;
    protected TextBox txtpwd;
    protected ImageButton btnLogin;
}
