/*
 * Builds and sends a plain-text UTF-8 letter through the SMTP mailbox described by MailSettings,
 * and turns failures into MailException messages the user can act on. Send refuses port 465, takes
 * the sender from Sender, adds each recipient from the separated To list, and hands any
 * SmtpException to Explain. Explain looks for authentication markers in the server reply and picks
 * advice depending on whether encryption was on. NeedsTls separately tells, by substring match,
 * whether a host belongs to a listed well-known mail service.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace GalnoNo.Common.Mail
{
    /// <summary>A user-visible error with an explanation of what to do about it.</summary>
    public sealed class MailException : Exception
    {
        public MailException(string message) : base(message) { }
    }

    /// <summary>Sends the "connection details" letter through your own mailbox (SMTP).</summary>
    public static class Mailer
    {
        /// <summary>Who the letter is signed from: the configured address, or the mailbox login when none is given.</summary>
        public static MailAddress Sender(Models.MailSettings s)
        {
            // A null From counts as empty, and surrounding spaces are trimmed before it is parsed.
            string from = (s.From ?? "").Trim();
            if (from.Length > 0)
            {
                try
                {
                    MailAddress typed = new MailAddress(from);
                    // An address typed without a display name is shown as "GalnoNo <address>".
                    return string.IsNullOrEmpty(typed.DisplayName)
                        ? new MailAddress(typed.Address, "GalnoNo") : typed;
                }
                catch (FormatException) { /* carry on below */ }
            }

            // Reached when From is empty or is not a valid address: the mailbox login becomes the
            // address, and an unparsable From is kept only as the display name, passed through
            // Hardening.Clean with 80 as its limit.
            string login = (s.SmtpUser ?? "").Trim();
            string display = from.Length > 0 ? Hardening.Clean(from, 80) : "GalnoNo";
            try { return new MailAddress(login, display); }
            catch (FormatException)
            {
                // A login that is not itself an address leaves no usable sender, so the user is
                // asked to enter the login in address form.
                throw new MailException(L.T(
                    "Не удалось определить адрес отправителя. Укажите логин SMTP в виде адреса почты (name@example.com).",
                    "Could not determine the sender address. Enter the SMTP login as an e-mail address (name@example.com)."));
            }
        }

        public static void Send(Models.MailSettings s, string subject, string body)
        {
            // Checked before any connection is made; System.Net.Mail.SmtpClient only upgrades a
            // plain connection with STARTTLS when EnableSsl is set and cannot speak implicit TLS,
            // which is what port 465 uses.
            if (s.SmtpPort == 465)
                throw new MailException(L.T(
                    "Порт 465 не поддерживается. Укажите порт 587 и включите шифрование (STARTTLS) — его поддерживают все крупные почтовые сервисы.",
                    "Port 465 is not supported. Use port 587 with encryption (STARTTLS) — all major mail services support it."));

            // Adds TLS 1.2 to the process-wide allowed protocols without removing any, so it
            // affects every later connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            using (MailMessage msg = new MailMessage())
            {
                msg.From = Sender(s);
                // To must not be null here; empty entries from two separators in a row are
                // dropped, and the first malformed address stops the send with its text in the
                // message.
                foreach (string to in s.To.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { msg.To.Add(to.Trim()); }
                    catch (FormatException) { throw new MailException(L.T("Неверный адрес получателя: ", "Invalid recipient address: ") + to.Trim()); }
                }
                // Only the subject goes through Hardening.Clean, with a limit of 200; the body is
                // sent as given.
                msg.Subject = Hardening.Clean(subject, 200);
                msg.SubjectEncoding = Encoding.UTF8;
                msg.Body = body;
                msg.BodyEncoding = Encoding.UTF8;
                msg.IsBodyHtml = false;

                using (SmtpClient smtp = new SmtpClient(s.SmtpHost, s.SmtpPort))
                {
                    smtp.EnableSsl = s.Ssl;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Milliseconds, so a synchronous send waits at most 30 seconds.
                    smtp.Timeout = 30000;
                    // With no login, no credentials are set and the message goes out without
                    // authentication.
                    if (!string.IsNullOrEmpty(s.SmtpUser))
                        smtp.Credentials = new NetworkCredential(s.SmtpUser, s.SmtpPassword);
                    try
                    {
                        smtp.Send(msg);
                    }
                    catch (SmtpException ex)
                    {
                        // Only SmtpException is rewritten into advice; other exception types
                        // propagate unchanged.
                        throw Explain(ex, s);
                    }
                }
            }
        }

        /// <summary>Turns an SMTP failure into advice the user can act on.</summary>
        static Exception Explain(SmtpException ex, Models.MailSettings s)
        {
            // The innermost exception's message is both searched for markers and appended under
            // the advice; null becomes empty.
            string raw = ex.GetBaseException().Message ?? "";
            string lower = raw.ToLowerInvariant();
            // Any of these substrings marks an authentication problem: the words, the SMTP reply
            // codes 530 and 535, or the enhanced codes 5.7.0, 5.7.1 and 5.7.8.
            bool auth = lower.Contains("auth") || lower.Contains("5.7.8") || lower.Contains("5.7.0")
                        || lower.Contains("5.7.1") || lower.Contains("authentication")
                        || lower.Contains("credentials") || lower.Contains("535") || lower.Contains("530");

            // Without encryption an authentication failure is put down to missing STARTTLS first;
            // only with encryption on is the password blamed.
            if (auth && !s.Ssl)
                return new MailException(
                    L.T("Сервер не принимает пароль без шифрования. Включите «Шифрование (STARTTLS)» и порт 587.",
                        "The server does not accept the password without encryption. Turn on “Encryption (STARTTLS)” and use port 587.") + "\n\n" + raw);

            if (auth)
                return new MailException(
                    L.T("Сервер не принял логин или пароль.\n\nДля Яндекса, Mail.ru и Gmail нужен пароль приложения (не обычный пароль от ящика), а в настройках ящика должен быть разрешён доступ почтовым программам.",
                        "The server did not accept the login or password.\n\nGmail, Outlook, Yandex and Mail.ru need an app password (not the regular mailbox password), and mail-client access must be allowed in the mailbox settings.") + "\n\n" + raw);

            // Anything not recognised is shown as the raw message.
            return new MailException(raw);
        }

        /// <summary>
        /// Lower-case fragments matched as substrings of the host name.
        /// </summary>
        static readonly string[] KnownTlsHosts = { "yandex", "mail.ru", "gmail", "google", "outlook",
            "office365", "hotmail", "live.com", "rambler", "icloud" };

        /// <summary>Hosts of well-known mail services that require TLS.</summary>
        public static bool NeedsTls(string host)
        {
            // A null, empty or blank host is treated as not needing TLS.
            if (string.IsNullOrWhiteSpace(host)) return false;
            host = host.ToLowerInvariant();
            foreach (string k in KnownTlsHosts)
                if (host.Contains(k)) return true;
            return false;
        }
    }
}
