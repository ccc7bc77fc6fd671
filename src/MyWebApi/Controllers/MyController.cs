/*
 * HTTP endpoints for serial-number records: install, gettoken, getpin and emailconfirm. Each
 * endpoint stores its request in HttpContext.Items["_request"] so the Error route can log it if an
 * exception escapes. Install, gettoken and getpin borrow an IDBService from the pool and release
 * it in a finally. Business failures are set as errors on the response object and returned through
 * ResponseHelper.OkResultAndLog rather than thrown. The PIN is a 5-digit value derived from a
 * record Id: getpin emails it, emailconfirm shows it after decrypting an id/minutes token, and
 * install checks it.
 */
#nullable disable
#pragma warning disable CS8632
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using MyWebApi.IServices;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using Daldavik.Services;
using Microsoft.Data.SqlClient;
using System.IO;


namespace MyWebApi.Controllers
{
    [ApiController]
    [Route("")]
    public class MyController : ControllerBase
    {
        public readonly IServicePool<IDBService> _DBServicePool;
        private readonly EmailSender _emailSender;
        private readonly IntEncryptorService _crypto;
        private readonly IWebHostEnvironment _env;

        public MyController(IServicePool<IDBService> DBServicePool, EmailSender emailSender, IntEncryptorService crypto, IWebHostEnvironment env)
        {
            this._DBServicePool = DBServicePool;
            this._emailSender = emailSender;
            this._crypto = crypto;
            this._env = env;
        }
        static int N5digitsFromInt(int input)
        {
            using var sha = SHA256.Create();
            // Hashes the int's 4 bytes, reads the first 4 hash bytes as an int, and maps it into
            // 10000–99999. For example, -123456 becomes 123456 % 90000 = 33456, plus 10000 =
            // 43456. The result is deterministic, so install can check the PIN that getpin or
            // emailconfirm produced.
            return Math.Abs(BitConverter.ToInt32(sha.ComputeHash(BitConverter.GetBytes(input)), 0)) % 90000 + 10000;
        }





        [HttpPost("install")]
        public ActionResult<string> Install([FromBody] install_request request)
        {
            // Stored first so the Error action can log this request if anything below throws.
            HttpContext.Items["_request"] = request;
            install_response installResponse = new install_response();
            try
            {
                string err;

                var serv = _DBServicePool.Acquire();
                try
                {
                    installResponse.build_response(request);

                    if (!serv.SnInfoFull(request.Serialnum, out var snInfo))
                    {
                        installResponse.SetError("SN not found");
                        return ResponseHelper.OkResultAndLog(this, request, installResponse);
                    }

                    // The PIN must match the one derived from the record's Id.
                    if (N5digitsFromInt(snInfo.Id) != request.Pin)
                    {
                        installResponse.SetError("Pin not match");
                        return ResponseHelper.OkResultAndLog(this, request, installResponse);
                    }
                    installResponse.Assign(snInfo, request.Vatno);
                    // If Assign left the response invalid, it is returned without recording an
                    // install.
                    if (!installResponse.Valid)
                    {
                        return ResponseHelper.OkResultAndLog(this, request, installResponse);
                    }

                    // Installkey is held as Base64 on the response; DoInstalled takes the raw
                    // bytes, and an empty err means it succeeded.
                    byte[] installkey = Convert.FromBase64String(installResponse.Installkey);
                    serv.DoInstalled(snInfo.Id, installkey, out err);
                    if (string.IsNullOrEmpty(err))
                    {
                        var newmsg = $"Δημιουργήθηκε κλειδί εγκατάστασης για το σειριακό αριθμό:{request.Serialnum}. Αφορά ΑΦΜ:{request.Vatno}";
                        // Joins any existing message with the new note, skipping empty parts; a
                        // null Msg leaves only the new note.
                        installResponse.Msg = string.Join(", ", new[] { installResponse.Msg, newmsg }.Where(x => !string.IsNullOrEmpty(x)));

                    }
                    else
                    {
                        installResponse.SetError(err);
                    }
                }
                finally
                {
                    // The early returns inside the try also pass through here, so the service is
                    // released on every path.
                    serv.Release();
                }
                return ResponseHelper.OkResultAndLog(this, request, installResponse);
            }
            catch (SqlException ex)
            {
                // SQL errors numbered 100000 or above go back to the client as response errors
                // with their message; any other SqlException propagates to the error handler.
                if (ex.Number >= 100000)
                {
                    installResponse.SetError(ex.Message);
                    return ResponseHelper.OkResultAndLog(this, request, installResponse);
                }
                throw;
            }
        }


        [HttpPost("gettoken")]
        public ActionResult<string> gettoken([FromBody] gettoken_request request)
        {
            HttpContext.Items["_request"] = request;
            gettoken_response gettokenResponse = new gettoken_response();
            var serv = _DBServicePool.Acquire();
            try
            {
                if (!serv.SnInfoFull(request.Serialnum, out var snInfo))
                {
                    gettokenResponse.SetError("SN not found");
                    return ResponseHelper.OkResultAndLog(this, request, gettokenResponse);
                }
                gettokenResponse.Assign(snInfo);
                gettokenResponse.build_response(request);
                // Only in development, and only when the response already has an error, the text
                // produced by a failing IsValid is copied into Sessionkey.
                if (gettokenResponse.Error && _env.IsDevelopment() && !request.IsValid(out string s))
                    gettokenResponse.Sessionkey = s;
                if (gettokenResponse.Error)
                {
                    return ResponseHelper.OkResultAndLog(this, request, gettokenResponse);
                }
                byte[] token = Convert.FromBase64String(gettokenResponse.Token);
                // Installkey and Sessionkey must be non-empty valid Base64, while an empty
                // PrevToken is passed as null. Bad Base64 throws InvalidDataException, which this
                // method does not catch, but the finally still releases the service.
                serv.DoGetToken(request.Serialnum,
                    Base64strToBytesNotEmpty(request.Installkey, nameof(request.Installkey)),
                    Base64strToBytesNotEmpty(request.Sessionkey, nameof(request.Sessionkey)),
                    Base64strToBytes(request.PrevToken, nameof(request.PrevToken)), token, out string err);
                if (!string.IsNullOrEmpty(err))
                {
                    gettokenResponse.SetError(err);
                }
            }
            finally
            {
                serv.Release();
            }
            return ResponseHelper.OkResultAndLog(this, request, gettokenResponse);
        }


        [HttpGet("getpin")]
        public ActionResult<string> GetPin([FromBody] getpin_request request)
        {
            HttpContext.Items["_request"] = request;

            getpin_response getpinResponse = new getpin_response();
            getpinResponse.build_response(request);

            try
            {
                // Declared outside the inner try so its values stay usable for the email after the
                // service is released.
                SNInfoSimple snInfo;
                var serv = _DBServicePool.Acquire();
                try
                {
                    if (!serv.SnInfoSimple(request.Serialnum, out snInfo))
                    {
                        getpinResponse.SetError("SN not found");
                        return ResponseHelper.OkResultAndLog(this, request, getpinResponse);
                    }
                    // A VatNo mismatch still runs Assign, but the error then prevents the email
                    // below.
                    if (snInfo.vatno != request.Vatno)
                    {
                        getpinResponse.SetError("VatNo mismatch");
                    }
                    getpinResponse.Assign(snInfo);
                }
                finally
                {
                    serv.Release();
                }

                if (!getpinResponse.Error)
                {
                    // The email is queued in the background and carries the PIN recomputed from
                    // the Id, the same value Install checks.
                    _emailSender.SendEmailInBackground(
                       new List<string> { snInfo.EmailAddr },
                       "Αποστολή PIN για εγκτάσταση της εφαρμογής e-Eisodos",
                       $@"
                                <p style=""width:350px;margin-bottom: 0.4em;background-color: Gainsboro""  align=""center"">
                                   Στοιχεία συνδρομητή</p>
                                <p style=""margin-top: 0"">  
                                <b>{snInfo.CusName}</b><br>
                                ΑΦΜ: <b> {snInfo.vatno} </b><br>
                                Σεριακός αριθμός: <b>{snInfo.number}</b> </p>
                                PIN: <b>{N5digitsFromInt(snInfo.Id)}</b> </p>
                                </p>");
                }
                return ResponseHelper.OkResultAndLog(this, request, getpinResponse);
            }
            catch (SqlException ex)
            {
                if (ex.Number >= 100000)
                {
                    getpinResponse.SetError(ex.Message);
                    return ResponseHelper.OkResultAndLog(this, request, getpinResponse);
                }
                throw;
            }
        }

        [HttpGet("emailconfirm")]
        public ActionResult ConfirmEmail([FromQuery] string emailtoken)
        {
            int respCode = 0;
            // A minimal request marked with the emailconfirmed endpoint, so the Error route has
            // something to log if decryption throws.
            var request = new BaseRequest { endpoint = logEndpoint.emailconfirmed };
            HttpContext.Items["_request"] = request;
            string bodytext = "";
            string response = "";

            const string rawHtml = @"
                            <html>
                            <head><meta charset='UTF-8'><title>Επιβεβαίωση Email</title></head>
                            <body>
                                {bodytext}
                            </body>
                            </html>";
            if (string.IsNullOrWhiteSpace(emailtoken))
            {
                // Logged with status 400 before the BadRequest is returned.
                ResponseHelper.LogRequest(this, "?", logEndpoint.emailconfirmed, emailtoken, "Missing email or token.", 400, from_catch_block: false);
                return BadRequest("Missing email or token.");
            }
            // A malformed token throws from Decrypt; the request is already in Items, so the Error
            // route can log it.
            var idminutes = _crypto.Decrypt(emailtoken);
            var id = idminutes.Item1;
            var minutes = idminutes.Item2;


            // The decrypted id is recorded with a '#' prefix, e.g. 42 becomes "#42".
            request.Serialnum = "#" + id.ToString();
            request.msg = emailtoken;

            ResponseHelper.LogRequest(this, "?", logEndpoint.emailconfirmed, emailtoken, id.ToString(), respCode, from_catch_block: false);
            // The second int is divided by 10 with integer division (1234 gives 123) and added as
            // minutes to a fixed local-time base date; once more than 2 minutes have passed since
            // that point, the link counts as expired.
            var timealive = DateTime.Now - new DateTime(2025, 5, 30).AddMinutes(minutes / 10);
            if (timealive.TotalMinutes > 2)
            {
                bodytext = $@"Λυπούμαστε, αλλά η διαδικασία δεν μπορεί να ολοκληρωθεί.
                                <p><strong>O σύνδεσμος επιβεβαίωσης έχει λήξει.</strong></p>";

                // rawHtml is a constant template, so the body is inserted by plain text
                // replacement of {bodytext}.
                response = rawHtml.Replace("{bodytext}", bodytext);
                return Content(response, "text/html; charset=utf-8");

            }

            // The same id-derived PIN that getpin emails and Install checks.
            var pin = N5digitsFromInt(id);
            bodytext = $@"Το email επιβεβαιώθηκε.
                            <p>Χρησιμοποιήστε το PIN <strong>{pin}</strong><br>για την εγκατάσταση της εφαρμογής.</p>";
            response = rawHtml.Replace("{bodytext}", bodytext);
            return Content(response, "text/html; charset=utf-8");

        }



        /// <summary>
        /// Omits null members and writes single-line JSON.
        /// </summary>
        internal static readonly JsonSerializerSettings jsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        internal static byte[]? Base64strToBytes(string base64, string paramname)
        {
            // Null or empty input returns null rather than throwing; Base64strToBytesNotEmpty
            // turns that into an error.
            if (string.IsNullOrEmpty(base64)) return null;
            // Computes the decoded size from the text length: 8 characters ending "==" give
            // (24+3)/4 = 6, minus 2, so 4 bytes.
            int maxOutputLength = (base64.Length * 3 + 3) / 4 - (base64.Length > 0 && base64[^1] == '=' ? (base64.Length > 1 && base64[^2] == '=' ? 2 : 1) : 0);
            var buffer = new byte[maxOutputLength];
            if (!Convert.TryFromBase64String(base64, buffer, out _))
                throw new InvalidDataException($"Value of '{paramname}' is not a valid base64 string");
            return buffer;
        }
        internal static byte[] Base64strToBytesNotEmpty(string base64, string paramname)
        {
            // Used for required fields: an empty or null value becomes an InvalidDataException
            // naming the parameter.
            var bytes = Base64strToBytes(base64, paramname);
            if (bytes == null)
                throw new InvalidDataException($"Value of '{paramname}' is empty string");
            return bytes;
        }

    }






}
