/*
 * Shapes the JSON answers. Every response echoes the serial number and carries an Error flag with
 * a message. The install and token answers are filled by Assign from the database record and then
 * checked. SetError overwrites Msg, so when several checks fail, the call that runs last decides
 * the message a client sees.
 */
#nullable disable
using System.Security.Cryptography;

namespace MyWebApi
{
    public class BaseResponse
    {
        public string Serialnum { get; set; }
        public bool Error { get; set; }
        public string Msg { get; set; }

        public void SetError(string msg)
        {
            Error = true;
            Msg = msg;
        }

        public void build_response(BaseRequest request)
        {
            Serialnum = request.Serialnum;
        }

        protected static string random_key()
        {
            // 32 bytes from the system's cryptographic random generator, giving a 44-character
            // Base64 string.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
    }

    public class getpin_response : BaseResponse
    {
        public string CusName { get; set; }

        public void Assign(SNInfoSimple snInfo)
        {
            CusName = snInfo.CusName;
        }
    }

    public class install_response : BaseResponse
    {
        public string Installkey { get; set; }
        public bool Valid => !Error;

        public void Assign(SNInfoFull snInfo, string vatno)
        {
            // The VAT check comes first. A null ExpDate makes the lifted comparison false, so a
            // serial without an expiry never counts as expired.
            if (snInfo.vatno != vatno)
                SetError("VatNo mismatch");
            else if (snInfo.ExpDate < DateTime.Today)
                SetError("SN expired");
            else
                Installkey = random_key();
        }
    }

    public class gettoken_response : BaseResponse
    {
        public string Sessionkey { get; set; }
        public string Token { get; set; }
        public string CusName { get; set; }
        public DateTime? ExpDate { get; set; }

        public void Assign(SNInfoFull snInfo)
        {
            // The customer name and expiry are still copied after an expiry error, so the client
            // sees when the serial ran out.
            if (snInfo.ExpDate < DateTime.Today)
                SetError("SN expired");
            CusName = snInfo.CusName;
            ExpDate = snInfo.ExpDate;
        }

        public void build_response(gettoken_request request)
        {
            base.build_response(request);
            // A bad session key refuses the token even if Assign already failed. A token is issued
            // only when the key matches and no earlier error is set.
            if (!request.IsValid(out _))
                SetError("Sessionkey not valid");
            else if (!Error)
                Token = random_key();
        }
    }
}
