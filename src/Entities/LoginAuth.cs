/*
 * Holds the fields a client sends to log in to a CCS, and loginmethod decides which of them are
 * read. The digest fields carry the parameters of an HTTP digest exchange, from the server's realm
 * and nonce to the client's cnonce and nonce count.
 */
namespace DalreZa.Entities
{
    /// <summary>
    /// Login details: loginmethod 0 sends the password, 1 the digest fields.
    /// </summary>
    public class LoginAuth
    {
        public string machineId { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string version { get; set; }
        public int loginmethod { get; set; }
        public string digestresponse { get; set; }
        public string digestrealm { get; set; }
        public string digestmethod { get; set; }
        public string digesturi { get; set; }
        public string digestnonce { get; set; }
        public string digestalgorithm { get; set; }
        public string digestqop { get; set; }
        public string digestcnonce { get; set; }
        public string digestnc { get; set; }
    }
}
