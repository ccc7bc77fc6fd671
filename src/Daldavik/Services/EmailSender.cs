/*
 * Sends HTML mail through the SMTP server named in the Smtp section of configuration, which gives
 * the sender, host, port and an optional user and password. Each call builds its own message and
 * SmtpClient inside a background task and disposes both there. The caller returns before any
 * connection is made and never sees a send error; errors go only to the log.
 */
#nullable disable
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;

namespace Daldavik.Services
{
    public class EmailSender
    {
        private readonly IConfiguration _config;
        private readonly ILogger<EmailSender> _logger;

        public EmailSender(IConfiguration config, ILogger<EmailSender> logger)
        {
            _config = config;
            _logger = logger;
        }

        // Sends one HTML mail on a background task; a failure is logged, never thrown
        public void SendEmailInBackground(List<string> to, string subject, string body)
        {
            Task.Run(() =>
            {
                try
                {
                    using var message = new MailMessage { From = new MailAddress(_config["Smtp:From"]), Subject = subject, Body = body, IsBodyHtml = true };
                    foreach (var address in to)
                    {
                        message.To.Add(address);
                    }
                    using var client = new SmtpClient(_config["Smtp:Host"], _config.GetValue<int>("Smtp:Port"));
                    // Credentials are set only when Smtp:User has a value; otherwise the client
                    // connects without logging in.
                    if (!string.IsNullOrEmpty(_config["Smtp:User"]))
                    {
                        client.Credentials = new NetworkCredential(_config["Smtp:User"], _config["Smtp:Password"]);
                    }
                    client.Send(message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Sending mail to {to} failed", string.Join(", ", to));
                }
            });
        }
    }
}
