namespace OTC.Comm
{
    public class GetClient
    {
        /// <summary>
        /// The query-string value as a number, or defaultValue when it is missing or not a number.
        /// </summary>
        public static int GetQueryInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(StringUtil.GetQuery(name), out value) ? value : defaultValue;
        }
    }
}
