using System;
using Activa.CoolStorage;

namespace Model
{
    /// <summary>
    /// Each property maps to a COMMENTS column of the same name; ID is the row key.
    /// </summary>
    [MapTo("COMMENTS")]
    public class COMMENTS : CSObject<COMMENTS, string>
    {
        public int ID { get; set; }
        public string STATUS_ID { get; set; }
        public string COMMENT_ID { get; set; }
        public string USERID { get; set; }
        public string USERNAME { get; set; }
        public string TOKEN { get; set; }
        public string TOKEN_SECRET { get; set; }
        public string PHOTO { get; set; }
        public string IP { get; set; }
        public string COMMENT { get; set; }
    }
}
