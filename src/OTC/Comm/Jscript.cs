using System.Web.UI;

namespace OTC.Comm
{
    public class Jscript
    {
        /// <summary>
        /// Shows the message in a browser alert once the page has loaded.
        /// </summary>
        public static void ShowAlert(Page page, string msg)
        {
            page.ClientScript.RegisterStartupScript(page.GetType(), "ShowAlert", "<script>alert('" + msg.Replace("'", "\\'") + "');</script>");
        }
    }
}
