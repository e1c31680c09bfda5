using System.Web.UI.WebControls;

public partial class siteadmin_Question_list
{
    protected Repeater Repeater_UserList;
    protected Wuqi.Webdiyer.AspNetPager pager;
}
