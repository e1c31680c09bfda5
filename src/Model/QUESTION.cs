using System;
using Activa.CoolStorage;

namespace Model
{
    /// <summary>
    /// An answered question; QUESTIONID is the 1-based number of its text in Question.xml.
    /// </summary>
    [MapTo("QUESTION")]
    public class QUESTION : CSObject<QUESTION, string>
    {
        public int ID { get; set; }
        public string QUESTIONID { get; set; }
        public string USERNAME { get; set; }
        public DateTime? POSTTIME { get; set; }
    }
}
