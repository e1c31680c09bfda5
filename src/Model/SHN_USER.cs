using System;
using Activa.CoolStorage;

namespace Model
{
    /// <summary>
    /// A visitor signed in with Sina Weibo.
    /// </summary>
    [MapTo("SHN_USER")]
    public class SHN_USER : CSObject<SHN_USER, string>
    {
        public int ID { get; set; }
        public string USERID { get; set; }
        public string USERNAME { get; set; }
        public string IP { get; set; }
        /// <summary>
        /// TOKEN and TOKEN_SECRET sit beside USERID here, as they do in COMMENTS and SHARELOG.
        /// </summary>
        public string TOKEN { get; set; }
        public string TOKEN_SECRET { get; set; }
        public string PHOTO { get; set; }
    }
}
