using System.Web;

namespace OTC.Comm
{
    public class Txt
    {
        /// <summary>
        /// HTML-encodes the text; null gives an empty string.
        /// </summary>
        public static string ReplaceHtmlChar(string str)
        {
            return HttpUtility.HtmlEncode(str ?? string.Empty);
        }
    }
}
