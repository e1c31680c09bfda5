/*
 * Supplies shared helpers for the site's Web Forms pages: text truncation, date formatting,
 * query-string and ViewState parsing with fallback values, startup-script alerts, HTML encoding
 * and saving uploaded files under a mapped folder. The class holds no fields; stored values live
 * in the page's Session and ViewState.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OTC.Comm;

public class PageBase:Page
{
    protected string SubStr(string c, int l)
    {
        // Example: SubStr("abcdef", 4) gives "abcd.....". A null c throws, unlike the object
        // overload below.
        if (c.Length > l)
            return c.Substring(0, l) + ".....";
        else
            return c;
    }

    protected void Reffererurl()
    {
        // Stores path and query, e.g. "/list.aspx?id=3", overwriting any earlier value.
        Session["Refferer_url"] = Request.Url.PathAndQuery;
    }
    protected void delete_Reffererurl()
    {
        Session.Remove("Refferer_url");
    }

    protected string GetDateTime(object dt, bool hasTime)
    {
        try
        {
            // Convert.ToDateTime maps null to DateTime.MinValue, so a null dt gives "0001-01-01";
            // an unparsable value throws and yields an empty string.
            DateTime d = Convert.ToDateTime(dt);
            if (hasTime)
                return d.ToString("yyyy-MM-dd HH:mm:ss");
            return d.ToString("yyyy-MM-dd");
        }
        catch
        {
            return string.Empty;
        }
    }
    protected int GetQueryInt(string name)
    {
        return GetClient.GetQueryInt(name, 0);
    }
    /// <summary>
    /// The type argument only selects the overload; a missing key gives an empty string.
    /// </summary>
    protected string GetViewStateValue(string key, string type)//获取ViewState值
    {
        string rs = String.Empty;
        if (ViewState[key] != null)
        {
            rs = ViewState[key].ToString();
        }
        return rs;
    }
    protected int GetViewStateValue(string key, int type)
    {
        int rs = 0;
        try
        {
            if (ViewState[key] != null && ViewState[key].ToString() != String.Empty)
                rs = int.Parse(ViewState[key].ToString());
        }
        catch
        {
            // -999 marks a stored value that is not an integer, distinct from 0 for a missing or
            // empty one.
            rs = -999;
        }
        return rs;
    }
    protected void Alert(string msg)
    {
        Alert(msg, "AlertMsg");
    }
    protected void Alert(string msg, string key)
    {
        // Backslashes are doubled, straight quotes become typographic ones, line breaks become
        // escape sequences and "</" becomes "<\/", so the text cannot end the single-quoted
        // JavaScript literal or the script element early.
        string alertMsg = msg.Replace("\\", "\\\\").Replace("'", "’").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        // Registering twice with the same type and key on one page keeps only the first script.
        Page.ClientScript.RegisterStartupScript(GetType(), key, string.Format("<script>alert('{0}');</script>", alertMsg));
    }
    /// <summary>
    /// 上传，返回路径
    /// </summary>
    /// <param name="postedFile"></param>
    /// <param name="filePath"></param>
    /// <param name="myfileName">文件名</param>
    /// <param name="isRandom">是否随机名字</param>
    /// <returns></returns>
    protected string upLoadFile(HttpPostedFile postedFile, string filePath, string myfileName, bool isRandom)
    {
        // Path.GetFileName strips any client-side folder part. The extension is kept only for
        // random names; a given myfileName is used as-is.
        string saveFileName = Path.GetFileName(postedFile.FileName);
        string fileExt = Path.GetExtension(saveFileName);
        if (myfileName != String.Empty)
        {
            saveFileName = myfileName;
        }
        if (isRandom == true)
        {
            Random random = new Random();
            DateTime nowTime = DateTime.Now;

            // Parts are not zero-padded, so different times can give the same digits. The suffix
            // is random.Next(99)*97+100, from 100 (for 0) to 9606 (for 98).
            string randFileName = nowTime.Year.ToString() + nowTime.Month.ToString() + nowTime.Day.ToString() +
            nowTime.Hour.ToString() + nowTime.Minute.ToString() + nowTime.Second.ToString() + nowTime.Millisecond.ToString()
            + Convert.ToString((random.Next(99) * 97 + 100));
            saveFileName = randFileName + fileExt;
        }
        string mapPath = HttpContext.Current.Request.MapPath(filePath);//服务器的上传路径

        DirectoryInfo directory = new DirectoryInfo(mapPath);

        if (!directory.Exists)
        {
            //如果目录不存在则创建 

            directory.Create();
        }
        try
        {
            // mapPath and the name are joined without a separator, so filePath must end with a
            // slash, e.g. "~/upload/". Any save failure becomes an ApplicationException.
            postedFile.SaveAs(mapPath + saveFileName);
            System.Threading.Thread.Sleep(300);
        }
        catch
        {
            throw new ApplicationException("上传失败!");
        }
        // Returns the virtual path as given plus the saved name, not the disk path.
        return filePath + saveFileName;//返回路径
    }

    #region 替换

    protected string HtmlEncode(string s)
    {
        return HttpUtility.HtmlEncode(s);
    }

    protected string HtmlDecode(string s)
    {
        return HttpUtility.HtmlDecode(s);
    }
    #endregion
    protected string QueryString(string name)
    {
        return StringUtil.GetQuery(name);
    }

    protected int QueryInt(string name)
    {
        string s = QueryString(name);
        int i = 0;
        try
        {
            // Empty, null or non-numeric values fall back to 0.
            i = int.Parse(s);
        }
        catch { }
        return i;
    }

    protected string SubStr(object obj, int length)
    {
        return SubStr(obj, length, "......");
    }
    protected string SubStr(object obj, int length, string paddingStr)
    {
        // Null or empty gives an empty string. Example: SubStr("abcdefgh", 3) gives "abc......".
        if (obj == null || string.IsNullOrEmpty(obj.ToString()))
            return string.Empty;

        string ss = obj.ToString();

        if (ss.Length <= length)
            return ss;

        return string.Format("{0}{1}", ss.Substring(0, length), paddingStr);
    }
}
