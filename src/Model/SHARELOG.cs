using System;
using Activa.CoolStorage;

namespace Model
{
    /// <summary>
    /// A tip posted to a follower; DELETED 1 hides it.
    /// </summary>
    [MapTo("SHARELOG")]
    public class SHARELOG : CSObject<SHARELOG, string>
    {
        public int ID { get; set; }
        public string STATUS_ID { get; set; }
        public string USERID { get; set; }
        public string USERNAME { get; set; }
        public string TOKEN { get; set; }
        public string TOKEN_SECRET { get; set; }
        public string PHOTO { get; set; }
        public string IP { get; set; }
        public string FENS { get; set; }
        public string SHARECONTENT { get; set; }
        public string SEND_TYPE { get; set; }
        public string MIJI_OPTION { get; set; }
        /// <summary>
        /// 0, the int default, leaves a new row visible, so only hiding sets it.
        /// </summary>
        public int DELETED { get; set; }
        /// <summary>
        /// Nullable, so a row saved without a date holds NULL rather than DateTime.MinValue.
        /// </summary>
        public DateTime? INPUTDATE { get; set; }
    }
}
