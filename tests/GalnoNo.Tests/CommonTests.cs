using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Mail;
using GalnoNo.Common.Models;
using GalnoNo.Common.Net;
using GalnoNo.Common.Ui;
using Xunit;

namespace GalnoNo.Tests
{
    public class CommonTests
    {
        public CommonTests() { Sandbox.Fresh(); }

        /// <summary>A one-letter SMTP server on loopback that answers every command and keeps the dialogue.</summary>
        static Thread SmtpServer(TcpListener listener, StringBuilder got)
        {
            var t = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("220 localhost ready");
                    bool data = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        got.AppendLine(line);
                        if (data) { if (line == ".") { data = false; writer.WriteLine("250 queued"); } continue; }
                        string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                        if (cmd == "EHLO") writer.WriteLine("250 localhost");
                        else if (cmd == "DATA") { data = true; writer.WriteLine("354 go on"); }
                        else if (cmd == "QUIT") { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 ok");
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }

        [Fact]
        public void TestEmailIsDeliveredThroughTheSmtpServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var got = new StringBuilder();
            Thread server = SmtpServer(listener, got);
            var mail = new MailSettings
            {
                To = "boss@example.org", SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
                Ssl = false, From = "admin@example.org"
            };

            Mailer.Send(mail, "[GalnoNo] Test e-mail", "If you are reading this, the SMTP settings are correct.");
            Assert.True(server.Join(10000));
            listener.Stop();

            string talk = got.ToString();
            Assert.Contains("MAIL FROM:<admin@example.org>", talk);
            Assert.Contains("RCPT TO:<boss@example.org>", talk);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("If you are reading this")).Substring(0, 28), talk);
        }

        [Fact]
        public void TestEmailRefusesPort465AndABadRecipient()
        {
            var mail = new MailSettings { To = "boss@example.org", SmtpHost = "127.0.0.1", SmtpPort = 465, From = "admin@example.org" };
            var ex = Assert.Throws<MailException>(() => Mailer.Send(mail, "s", "b"));
            Assert.StartsWith("Port 465 is not supported. Use port 587", ex.Message);

            mail.SmtpPort = 587;
            mail.To = "boss@example.org; not an address";
            ex = Assert.Throws<MailException>(() => Mailer.Send(mail, "s", "b"));
            Assert.Equal("Invalid recipient address: not an address", ex.Message);
        }

        [Fact]
        public void VpnSourcesAreCheckedAsSaveSettingsDoes()
        {
            AddressList list;
            string why;
            Assert.True(AddressList.TryParse("10.10.0.0/24, 192.168.10.1", out list, out why));
            Assert.True(list.Contains(IPAddress.Parse("10.10.0.77")));
            Assert.False(list.Contains(IPAddress.Parse("10.10.1.1")));
            Assert.Equal("10.10.0.0/255.255.255.0,192.168.10.1", list.ToFirewallString());

            Assert.False(AddressList.TryParse("10.10.0.0/33", out list, out why));
            Assert.Equal("Invalid prefix: 10.10.0.0/33", why);
            Assert.False(AddressList.TryParse("10.10.0.0/24;vpn.example.org", out list, out why));
            Assert.Equal("Invalid address: vpn.example.org", why);
        }

        [Fact]
        public void ThemeChoiceRecoloursOpenWindowsAndLanguageAsksForRestart()
        {
            using (var form = new Form())
            {
                Brand.Apply(form);
                form.Show();
                var light = form.BackColor;

                Assert.False(UiPrefs.Save("en", "dark"));
                Assert.Equal("dark", UiPrefs.Theme);
                Assert.NotEqual(light, form.BackColor);
                Assert.NotEqual(Brand.Navy, Brand.Navy.Fore());

                Assert.True(UiPrefs.Save("ru", "light"));
                Assert.Equal(light, form.BackColor);
                Assert.Equal(Brand.Navy, Brand.Navy.Fore());
            }
            // Kept for the next start.
            UiPrefs.Init();
            Assert.Equal("ru", UiPrefs.Lang);
            Assert.True(L.Ru);
            L.Set("en");
        }

        [Fact]
        public void ShredFileOverwritesAndRemoves()
        {
            string path = Path.Combine(AppInfo.AppDataDir, "secret.bin");
            File.WriteAllBytes(path, new byte[200000]);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            SecureBytes.ShredFile(path);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void PayloadCarriesInfoAndDataBehindTheExe()
        {
            byte[] exe = Encoding.ASCII.GetBytes("MZ-template");
            string path = Path.Combine(AppInfo.AppDataDir, "out.exe");
            Payload.Write(exe, Payload.ClientTag, Payload.WithInfo(new PublicInfo { Lang = "ru" }.ToBytes(), new byte[] { 1, 2, 3 }), path);
            // Signing again replaces the payload rather than stacking it.
            Payload.Write(File.ReadAllBytes(path), Payload.ClientTag, new byte[] { 4, 5 }, path);

            Assert.Equal(new byte[] { 4, 5 }, Payload.Read(path, Payload.ClientTag));
            Assert.Null(Payload.Read(path, Payload.ServerTag));
            Assert.Equal(exe, Payload.Strip(File.ReadAllBytes(path)));

            byte[] info;
            Assert.Equal(new byte[] { 9 }, Payload.SplitInfo(Payload.WithInfo(new PublicInfo { Theme = "dark" }.ToBytes(), new byte[] { 9 }), out info));
            Assert.Equal("dark", Json.FromBytes<PublicInfo>(info).Theme);
        }

        [Fact]
        public void DurationAndWipe()
        {
            Assert.Equal("less than a minute", L.Duration(TimeSpan.FromSeconds(59)));
            Assert.Equal("1 h 30 min", L.Duration(TimeSpan.FromMinutes(90)));
            Assert.Equal("25 h 5 min", L.Duration(new TimeSpan(1, 1, 5, 0)));

            var p = new AccessProfile { Label = "Office" };
            p.Vpn.Password = "x"; p.Vpn.Psk = "y"; p.Rdp.Password = "z"; p.Pairing = new ClientPairing { Token = "t" };
            p.Wipe();
            Assert.Null(p.Vpn.Password ?? p.Vpn.Psk ?? p.Rdp.Password ?? p.Pairing.Token);
            Assert.Equal("Office", p.Label);
        }
    }
}
