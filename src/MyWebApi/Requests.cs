/*
 * Defines the JSON request bodies the endpoints accept and the serial records read from the
 * database. Every request type names its own endpoint, which logging stores. The token request can
 * also recompute the session key a client must prove it holds.
 */
#nullable disable
using System.Security.Cryptography;
using System.Text;

namespace MyWebApi
{
    public enum logEndpoint { install, gettoken, getpin, emailconfirmed }

    public class BaseRequest
    {
        public string Serialnum { get; set; }
        /// <summary>
        /// Each derived request sets this in its constructor, so logging knows the endpoint from
        /// the request object alone.
        /// </summary>
        public logEndpoint endpoint { get; set; }
        public string msg { get; set; }
    }

    public class install_request : BaseRequest
    {
        public install_request()
        {
            endpoint = logEndpoint.install;
        }
        public int Pin { get; set; }
        public string Vatno { get; set; }
    }

    public class getpin_request : BaseRequest
    {
        public getpin_request()
        {
            endpoint = logEndpoint.getpin;
        }
        public string Vatno { get; set; }
    }

    public class gettoken_request : BaseRequest
    {
        public gettoken_request()
        {
            endpoint = logEndpoint.gettoken;
        }
        public string Installkey { get; set; }
        public string Sessionkey { get; set; }
        public string PrevToken { get; set; }

        // s: the session key the client must send, Base64(SHA-256(Serialnum + Installkey + PrevToken))
        public bool IsValid(out string s)
        {
            // String concatenation turns a null PrevToken into nothing, so the first request of a
            // chain hashes just Serialnum + Installkey. With Serialnum "A" and Installkey "K", the
            // hashed input is "AK".
            s = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Serialnum + Installkey + PrevToken)));
            return Sessionkey == s;
        }
    }

    public class SNInfoSimple
    {
        public int Id { get; set; }
        public string number { get; set; }
        public string vatno { get; set; }
        public string CusName { get; set; }
        public string EmailAddr { get; set; }
    }

    public class SNInfoFull : SNInfoSimple
    {
        // End of the licence, null when it has none
        public DateTime? ExpDate { get; set; }
    }
}
