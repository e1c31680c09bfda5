/*
 * Exposes two static, session-backed values through HttpContext.Current: the signed-in user record
 * and the admin flag. They only work while a request with session state is running.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Activa.CoolStorage;
using Model;
using OTC.Comm;

public class MemberPage : PageBase
{
    public static SHN_USER CurrentInfo
    {
        get
        {
            // A missing entry or one that is not an SHN_USER yields null, since the as cast does
            // not throw.
            if (HttpContext.Current.Session["UserInfo"] == null)
            {
                return null;
            }
            SHN_USER userInfo = null;
            try
            {
                userInfo = HttpContext.Current.Session["UserInfo"] as SHN_USER;
            }
            catch { }
            return userInfo;
        }
        set
        {
            HttpContext.Current.Session["UserInfo"] = value;
        }
    }
    /// <summary>
    /// Signed in only while the session holds true; logout sets it to false.
    /// </summary>
    public static bool IsAdminLogin
    {
        get
        {
            // Null is tested first because unboxing null to bool throws, so an unset flag reads as
            // false.
            if (HttpContext.Current.Session["yiliadmin"] == null || !(bool)HttpContext.Current.Session["yiliadmin"])
            {
                return false;
            }
            return true;
        }
        set
        {
            HttpContext.Current.Session["yiliadmin"] = value;
        }
    }
}
