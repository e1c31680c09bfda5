using System.Web;

namespace OTC.Comm
{
    public class StringUtil
    {
        /// <summary>
        /// Drops the characters that could end a quoted SQL or script value: ' " ; &lt; &gt; and "--".
        /// </summary>
        public static string ReplaceBadChar(string str)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;
            return str.Replace("'", "").Replace("\"", "").Replace(";", "").Replace("<", "").Replace(">", "").Replace("--", "").Trim();
        }

        /// <summary>
        /// The query-string value, empty when it is missing.
        /// </summary>
        public static string GetQuery(string name)
        {
            return HttpContext.Current.Request.QueryString[name] ?? string.Empty;
        }

        public static string GetUserIP()
        {
            HttpRequest request = HttpContext.Current.Request;
            string ip = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            return string.IsNullOrEmpty(ip) ? request.UserHostAddress : ip.Split(',')[0].Trim();
        }

        /// <summary>
        /// The first length characters of the text.
        /// </summary>
        public static string CutTitle(string str, int length)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= length)
                return str ?? string.Empty;
            return str.Substring(0, length);
        }
    }
}
