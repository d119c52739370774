/*
 * Runs the packager's Create path the way MainForm does: it reserves a licence seat, builds a
 * ServerConfig, has Generator.Create write the employee folder and zip, and logs the entry. It
 * then reads the generated server exe back as the server would, decrypting the sealed config with
 * the install code. A second test counts free-version seats, and a third reaches MainForm's
 * private fields and ValidateInput through Sandbox reflection. The tests share one app-data folder
 * and the pak file, so each starts from Sandbox.Fresh and restores anything it changes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Crypto;
using GalnoNo.Common.Models;
using GalnoNo.Packager;
using Xunit;

namespace GalnoNo.Tests
{
    public class CreateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty app-data
        /// folder, no Users folder and English strings.
        /// </summary>
        public CreateTests() { Sandbox.Fresh(); }

        [Fact]
        public void CreateMakesAServerThatOpensWithTheInstallCode()
        {
            var s = Sandbox.Filled();
            s.EmployeeLang = "ru";
            s.EmployeeTheme = "dark";
            s.Smtp.SmtpPassword = "smtp-secret";

            // MainForm.CreateFiles: check, reserve, build, log, keep the code.
            Assert.Null(Templates.Check());
            // A seat must be reserved before Create, and Owner reads the licence state from the
            // same settings.
            Assert.True(LicenseManager.Reserve(s, "Ann Lee").Allowed);
            var config = new ServerConfig
            {
                Ui = new PublicInfo { Lang = s.EmployeeLang, Theme = s.EmployeeTheme, Owner = LicenseManager.Owner(s) },
                Label = "Ann Lee",
                VpnSources = s.VpnSources,
                Mail = new MailSettings { To = "log@example.org", SmtpHost = s.Smtp.SmtpHost, SmtpPort = s.Smtp.SmtpPort, Ssl = s.Smtp.Ssl, SmtpUser = s.Smtp.SmtpUser, SmtpPassword = s.Smtp.SmtpPassword },
                Pairing = new ServerPairing { ObserveOnly = true },
                Client = new ClientSeed
                {
                    Vpn = new VpnSettings { Server = s.VpnServer, Psk = s.Psk, User = "ann.vpn", Password = "vpn-pass" },
                    Rdp = new RdpSettings { FullScreen = false, MultiMonitor = true, Clipboard = true, LocalDrives = true, Printers = false }
                }
            };
            GeneratedFiles files = Generator.Create(config);
            // The decrypted config checked below still holds the VPN and SMTP passwords, so the
            // sealed bytes inside the exe are unaffected by this wipe.
            config.WipeSecrets();
            var entry = new IssuedEntry { DateUtc = DateTime.UtcNow.ToString("o"), Label = "Ann Lee", VpnUser = "ann.vpn", Mail = "log@example.org" };
            IssuedLog.Add(entry);
            // The install code is kept under the same key MainForm uses, so a reissue can find it.
            s.Codes[Sandbox.CodeKey(entry)] = files.InstallCode;

            Assert.Equal(Path.Combine(PackagerSettings.UsersDir, "Ann Lee"), files.Folder);
            Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$", files.InstallCode);
            string exe = Path.Combine(files.Folder, "GalnoNo Server.exe");
            // The zip must hold the server exe alone, with no folders or extra files.
            using (var zip = ZipFile.OpenRead(files.ServerZip))
                Assert.Equal(new[] { "GalnoNo Server.exe" }, zip.Entries.Select(e => e.FullName).ToArray());
            Assert.Single(IssuedLog.Load());

            // What GalnoNo Server reads from itself.
            byte[] sealedConfig, client, pakClient, pakServer;
            // Read takes the ServerTag payload out of the exe, and Unpack splits it into the
            // sealed config and the client bytes.
            Assert.True(Payload.Unpack(Payload.Read(exe, Payload.ServerTag), out sealedConfig, out client));
            Templates.Load(out pakClient, out pakServer);
            Assert.Equal(pakClient, client);
            // With the payload stripped, the exe must match the server template from the pak byte
            // for byte.
            Assert.Equal(pakServer, Payload.Strip(File.ReadAllBytes(exe)));
            var back = Json.FromBytes<ServerConfig>(Container.Decrypt(Generator.Magic, sealedConfig, files.InstallCode));
            Assert.Equal("Ann Lee", back.Label);
            Assert.Equal("10.10.0.0/24", back.VpnSources);
            Assert.Equal("vpn.example.org", back.Client.Vpn.Server);
            Assert.Equal("shared-key", back.Client.Vpn.Psk);
            Assert.Equal("ann.vpn", back.Client.Vpn.User);
            Assert.Equal("vpn-pass", back.Client.Vpn.Password);
            Assert.True(back.Client.Rdp.MultiMonitor && back.Client.Rdp.LocalDrives && !back.Client.Rdp.FullScreen);
            Assert.Equal("log@example.org", back.Mail.To);
            Assert.Equal("smtp-secret", back.Mail.SmtpPassword);
            Assert.True(back.Pairing.ObserveOnly);
            Assert.Equal("ru", back.Ui.Lang);
            Assert.Equal("dark", back.Ui.Theme);
            // A wrong code in the right format must fail with BadPasswordException.
            Assert.Throws<BadPasswordException>(() => Container.Decrypt(Generator.Magic, sealedConfig, "AAAA-AAAA-AAAA"));

            // The result window shows the code.
            using (var form = new ResultForm(files, "Ann Lee", "ann.vpn"))
                Assert.Contains(All(form), c => c is TextBox && c.Text == files.InstallCode);
        }

        static Control[] All(Control c)
        {
            // This walks the tree depth-first, listing each control before its descendants. The
            // root itself is left out.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();
        }

        [Fact]
        public void FreeVersionSeatsTwoEmployeesAndReissuesWithoutASeat()
        {
            // Fresh settings with no licence run as the free version.
            var s = new PackagerSettings();
            Assert.True(LicenseManager.Reserve(s, "Ann").Allowed);
            Assert.True(LicenseManager.Reserve(s, "Bob").Allowed);
            // " ANN " matches Ann, so it reuses that seat: the count stays 2, and the refusal
            // message below lists the names in lower case.
            Assert.True(LicenseManager.Reserve(s, " ANN ").Allowed);
            Assert.Equal(2, LicenseManager.Used(s));

            // With Ann and Bob holding both seats, Cid is the third name and is refused.
            var third = LicenseManager.Reserve(s, "Cid");
            Assert.False(third.Allowed);
            Assert.StartsWith("The free version allows 2 connections, and they are already issued (ann, bob).", third.Message);
            // A refused reservation leaves no seat behind.
            Assert.False(LicenseManager.HoldsSeat(s, "Cid"));
        }

        [Fact]
        public void CreateRefusesMissingOrWrongInputWithItsOwnMessage()
        {
            var s = Sandbox.Filled();
            using (var form = new MainForm(s, Sandbox.Master))
            {
                Sandbox.Field<TabControl>(form, "_tabs").SelectedIndex = 2;
                Sandbox.Field<TextBox>(form, "_label").Text = "Ann";
                Sandbox.Field<TextBox>(form, "_vpnUser").Text = "ann.vpn";
                var pass = Sandbox.Field<TextBox>(form, "_vpnPass");
                pass.Text = "vpn-pass";
                // ValidateInput returns null when the input passes, and otherwise the message it
                // would show.
                Func<string> validate = () => (string)Sandbox.Call(form, "ValidateInput");
                Assert.Null(validate());

                pass.Text = "";
                Assert.Equal("Enter the VPN login and password.", validate());
                pass.Text = "vpn-pass";
                // A label of only spaces counts as missing.
                Sandbox.Field<TextBox>(form, "_label").Text = " ";
                Assert.Equal("Enter the employee name.", validate());
                Sandbox.Field<TextBox>(form, "_label").Text = "Ann";

                string pak = Templates.PakPath;
                byte[] good = File.ReadAllBytes(pak);
                try
                {
                    File.Delete(pak);
                    Assert.Equal("GalnoNo.pak was not found next to the packager.", validate());
                    byte[] bad = (byte[])good.Clone();
                    // Flipping one bit of the last byte keeps the file's length but must still
                    // fail the pak check.
                    bad[bad.Length - 1] ^= 1;
                    File.WriteAllBytes(pak, bad);
                    Assert.StartsWith("GalnoNo.pak is damaged, replaced or from another packager version.", validate());
                }
                finally { File.WriteAllBytes(pak, good); }

                // 300 is outside the 0–255 range of an IPv4 octet.
                s.VpnSources = "10.10.0.300";
                Assert.Equal("Specify where VPN connections come from (Settings tab): Invalid address: 10.10.0.300", validate());
                s.VpnSources = "10.10.0.0/24";

                s.VpnServer = "";
                Assert.Equal("Fill in the VPN gateway address and pre-shared key on the Settings tab.", validate());
            }
        }
    }
}
