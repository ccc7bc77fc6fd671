/*
 * Runs the whole API in memory against its real database. It checks each endpoint's answers, the
 * rows it writes and the mails it sends. Tests insert serial rows of their own under unique
 * numbers and compute PINs and session keys with the program's own code. Mail is read by acting as
 * a bare SMTP server on the port handed to the host. Because mail goes out on a background task,
 * mail checks wait on the listener rather than on the HTTP response.
 */
#nullable disable
using Daldavik.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MyWebApi.Controllers;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MyWebApi.Tests
{
    // The program as Program.cs joins it, on the database of db/setup.sh, mailing to an SMTP listener of the tests
    public class ApiFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back when configuring the host.
        /// </summary>
        public readonly TcpListener smtp = new(IPAddress.Loopback, 0);

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The listener is started before the host is built, so its port is known and an early
            // mail connection queues until receive_mail accepts it.
            smtp.Start();
            // Only the port is overridden; the other Smtp settings come from the program's own
            // configuration.
            builder.UseSetting("Smtp:Port", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString());
        }
    }

    public class ApiTests : IClassFixture<ApiFactory>
    {
        private const string vatno = "099999999";
        private readonly ApiFactory _factory;
        private readonly HttpClient _client;

        public ApiTests(ApiFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        private object scalar(string sql, params object[] values)
        {
            // A fresh connection on the host's own DB connection string, so the test reads the
            // same database the API writes. Parameters bind positionally, as in DBService.
            using var conn = new NpgsqlConnection(_factory.Services.GetRequiredService<IConfiguration>().GetConnectionString("DB"));
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var value in values)
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            }
            // Returns the first column of the first row, or DBNull for an SQL NULL.
            return cmd.ExecuteScalar();
        }

        // A serial row of the test's own, mailed to number@example.com
        private (string number, int id) add_sn(DateTime? expdate = null, string installkey = null)
        {
            // The 32 hex digits of a new Guid keep serial numbers from colliding across tests and
            // runs.
            string number = "T-" + Guid.NewGuid().ToString("N");
            // The install key is stored as the bytes its Base64 text decodes to. A null expdate
            // leaves the serial without an expiry.
            int id = (int)scalar("insert into sn (number, vatno, cusname, emailaddr, expdate, installkey) values ($1, $2, 'Πελάτης', $3, $4, $5) returning id",
                number, vatno, number + "@example.com", expdate, installkey == null ? null : Convert.FromBase64String(installkey));
            return (number, id);
        }

        private static int pin(int id)
        {
            // Calls the controller's private N5digitsFromInt through reflection, so the expected
            // PIN is computed exactly as the server computes it.
            return (int)typeof(MyController).GetMethod("N5digitsFromInt", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { id });
        }

        private async Task<JObject> send(HttpMethod method, string url, object body)
        {
            // The body is sent as JSON even on GET, which /getpin reads. The answer is parsed
            // whatever its status, so refusals are checked by their fields.
            var answer = await _client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });
            return JObject.Parse(await answer.Content.ReadAsStringAsync());
        }

        private static string session_key(string serialnum, string installkey, string prevToken)
        {
            // Only the key written to s is wanted; the bool result is dropped.
            new gettoken_request { Serialnum = serialnum, Installkey = installkey, PrevToken = prevToken }.IsValid(out string s);
            return s;
        }

        private Task<JObject> gettoken(string serialnum, string installkey, string prevToken, string sessionkey = null)
        {
            // Without an explicit sessionkey the correct one is computed, so a caller passes one
            // only to check refusal.
            return send(HttpMethod.Post, "/gettoken", new { Serialnum = serialnum, Installkey = installkey, PrevToken = prevToken,
                Sessionkey = sessionkey ?? session_key(serialnum, installkey, prevToken) });
        }

        // An emailconfirm token as the mails carry it: tenths of minutes since 2025-05-30
        private string email_token(int id, int minutes_ago)
        {
            // Worked: a token made 3 minutes ago holds 30 tenths fewer than one made now; the int
            // cast drops any fraction.
            int tenths = (int)((DateTime.Now.AddMinutes(-minutes_ago) - new DateTime(2025, 5, 30)).TotalMinutes * 10);
            // Escaped so the encrypted text reaches the query string unchanged.
            return Uri.EscapeDataString(_factory.Services.GetRequiredService<IntEncryptorService>().Encrypt(id, tenths));
        }

        // Takes one mail on the listener: the commands the client sent, then the headers and the decoded body
        private async Task<string> receive_mail()
        {
            // Gives up after 10 seconds, so a mail that never comes fails the test rather than
            // hanging it.
            using var client = await _factory.smtp.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using var reader = new StreamReader(client.GetStream());
            using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            var said = new StringBuilder();
            // The 220 greeting goes first; the client waits for it before sending any command.
            await writer.WriteLineAsync("220 test");
            string line;
            // Every command before QUIT is recorded and answered 250, which is enough for the
            // client to go on. QUIT ends the session with 221.
            while ((line = await reader.ReadLineAsync()) != "QUIT")
            {
                said.AppendLine(line);
                if (line == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var data = new List<string>();
                    // After 354, the message runs up to a line holding only a dot.
                    while ((line = await reader.ReadLineAsync()) != ".")
                    {
                        data.Add(line);
                    }
                    // The first blank line splits headers from body. The body lines are joined and
                    // decoded as Base64 UTF-8, so the HTML can be matched as plain text.
                    int blank = data.IndexOf("");
                    said.AppendLine(string.Join("\n", data.Take(blank)));
                    said.AppendLine(Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(data.Skip(blank + 1)))));
                }
                // After a DATA block, this 250 also acknowledges the end of the message.
                await writer.WriteLineAsync("250 ok");
            }
            await writer.WriteLineAsync("221 bye");
            return said.ToString();
        }

        [Fact]
        public async Task getpin_mails_the_pin_to_the_customer()
        {
            var (number, id) = add_sn();
            // The response returns first; the mail is then taken from the listener, where its
            // connection waits.
            var answer = await send(HttpMethod.Get, "/getpin", new { Serialnum = number, Vatno = vatno });
            Assert.False((bool)answer["Error"]);
            string mail = await receive_mail();
            Assert.Contains($"RCPT TO:<{number}@example.com>", mail);
            Assert.Contains($"PIN: <b>{pin(id)}</b>", mail);
        }

        [Fact]
        public async Task install_stores_the_key()
        {
            // An expiry a year ahead keeps the serial valid.
            var (number, id) = add_sn(DateTime.Today.AddYears(1));
            var answer = await send(HttpMethod.Post, "/install", new { Serialnum = number, Pin = pin(id), Vatno = vatno });
            Assert.True((bool)answer["Valid"]);
            // The stored bytea must equal the decoded key that the response returned.
            Assert.Equal(Convert.FromBase64String((string)answer["Installkey"]), scalar("select installkey from sn where id = $1", id));
        }

        [Fact]
        public async Task gettoken_chains_tokens_and_refuses_a_replayed_one()
        {
            string installkey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var (number, id) = add_sn(installkey: installkey);
            // The first request sends a null PrevToken, which matches the row's null token.
            var first = await gettoken(number, installkey, null);
            Assert.False((bool)first["Error"]);
            var second = await gettoken(number, installkey, (string)first["Token"]);
            Assert.False((bool)second["Error"]);
            Assert.Equal(Convert.FromBase64String((string)second["Token"]), scalar("select token from sn where id = $1", id));
            // Replaying the first token is refused because the row now holds the second.
            Assert.Equal("Installkey or PrevToken not match", (string)(await gettoken(number, installkey, (string)first["Token"]))["Msg"]);
        }

        [Fact]
        public async Task emailconfirm_shows_the_pin()
        {
            string page = await _client.GetStringAsync("/emailconfirm?emailtoken=" + email_token(4321, 0));
            Assert.Contains($"<strong>{pin(4321)}</strong>", page);
        }

        [Fact]
        public async Task an_exception_answers_500_and_is_logged_from_catch()
        {
            // The highest log id before the call (0 on an empty table) limits the check to rows
            // this request added.
            int last = (int)scalar("select coalesce(max(id), 0) from requestlog");
            var answer = await _client.GetAsync("/emailconfirm?emailtoken=abc");
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            Assert.Equal(true, scalar("select fromcatch from requestlog where id > $1 and respcode = 500", last));
        }

        [Fact]
        public async Task install_refusals_store_no_key()
        {
            var (number, id) = add_sn();
            var (expired, expired_id) = add_sn(DateTime.Today.AddDays(-1));
            // Each body trips a different check, e.g. a PIN one above the right one gives "Pin not
            // match".
            foreach (var (body, msg) in new (object, string)[]
            {
                (new { Serialnum = "T-unknown", Pin = pin(id), Vatno = vatno }, "SN not found"),
                (new { Serialnum = number, Pin = pin(id) + 1, Vatno = vatno }, "Pin not match"),
                (new { Serialnum = number, Pin = pin(id), Vatno = "011111111" }, "VatNo mismatch"),
                (new { Serialnum = expired, Pin = pin(expired_id), Vatno = vatno }, "SN expired")
            })
            {
                var answer = await send(HttpMethod.Post, "/install", body);
                Assert.False((bool)answer["Valid"]);
                Assert.Equal(msg, (string)answer["Msg"]);
            }
            // count skips NULLs and returns bigint, so 0L shows neither serial got a key.
            Assert.Equal(0L, scalar("select count(installkey) from sn where id in ($1, $2)", id, expired_id));
        }

        [Fact]
        public async Task gettoken_refusals()
        {
            string installkey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var (number, id) = add_sn(installkey: installkey);
            var (expired, _) = add_sn(DateTime.Today.AddDays(-1), installkey);
            // An explicit wrong session key is refused, yet the answer still carries the key the
            // server expected.
            var wrong_session = await gettoken(number, installkey, null, "wrong");
            Assert.True((bool)wrong_session["Error"]);
            Assert.Equal(session_key(number, installkey, null), (string)wrong_session["Sessionkey"]);
            string other_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // A different install key matches no row, so nothing is updated and the token stays
            // NULL.
            Assert.Equal("Installkey or PrevToken not match", (string)(await gettoken(number, other_key, null))["Msg"]);
            Assert.Equal(DBNull.Value, scalar("select token from sn where id = $1", id));
            // The expired serial has the right install key, so expiry is what gets reported.
            Assert.Equal("SN expired", (string)(await gettoken(expired, installkey, null))["Msg"]);
        }

        [Fact]
        public async Task getpin_refusals_send_no_mail()
        {
            var (number, _) = add_sn();
            Assert.Equal("VatNo mismatch", (string)(await send(HttpMethod.Get, "/getpin", new { Serialnum = number, Vatno = "011111111" }))["Msg"]);
            Assert.Equal("SN not found", (string)(await send(HttpMethod.Get, "/getpin", new { Serialnum = "T-unknown", Vatno = vatno }))["Msg"]);
            // Mail is sent in the background, so one second gives any mail time to connect before
            // Pending confirms that none did.
            await Task.Delay(1000);
            Assert.False(_factory.smtp.Pending());
        }

        [Fact]
        public async Task emailconfirm_refuses_old_and_empty_tokens()
        {
            // A token made 3 minutes ago gets the expiry text and no PIN.
            string page = await _client.GetStringAsync("/emailconfirm?emailtoken=" + email_token(4321, 3));
            Assert.Contains("έχει λήξει", page);
            Assert.DoesNotContain(pin(4321).ToString(), page);
            // An empty emailtoken is answered 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/emailconfirm?emailtoken=")).StatusCode);
        }
    }
}
