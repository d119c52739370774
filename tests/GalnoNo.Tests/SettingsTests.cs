/*
 * Tests for how the packager settings are stored and opened: saving under a master password,
 * sign-in errors, the failed-login guard, carrying over a DPAPI-only file, and changing the master
 * password. The settings file is a Container encrypted under the password and wrapped with
 * Dpapi.ProtectUser. A wrong password or any damage surfaces as BadPasswordException. LoginGuard
 * keeps failure counts that PackagerSettings.Reset clears together with the file. Each test starts
 * from Sandbox.Fresh.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Crypto;
using GalnoNo.Packager;
using Xunit;

namespace GalnoNo.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Sandbox.Fresh(); }

        [Fact]
        public void FirstStartSavesAndNextStartOpensWithTheMasterPassword()
        {
            // The sandbox starts with no settings file.
            Assert.False(PackagerSettings.Exists);
            // LoginForm.Submit in create mode.
            var s = new PackagerSettings { VpnServer = "vpn.example.org" };
            s.Save(Sandbox.Master);

            Assert.True(PackagerSettings.Exists);
            // A file saved under a password is the container form, not the older DPAPI-only one.
            Assert.False(PackagerSettings.IsLegacy);
            Assert.Equal("vpn.example.org", PackagerSettings.Load(Sandbox.Master).VpnServer);

            // A file that opens but holds no settings: sign-in shows the error and the button
            // works again.
            File.WriteAllBytes(Path.Combine(AppInfo.AppDataDir, "packager.dat"), Dpapi.ProtectUser(
                Container.Encrypt(PackagerSettings.Magic, System.Text.Encoding.UTF8.GetBytes("not json"), Sandbox.Master, 1000)));
            // The file above is built as a Container with the right magic and password inside
            // Dpapi.ProtectUser, so it decrypts and only the JSON step fails. A WinForms
            // synchronization context is installed so that posted callbacks are dispatched through
            // this thread's message loop, and the finally block restores the previous one.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var login = new LoginForm())
                using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    bool shown = false;
                    // Any form other than the login that opens, such as the error box, is closed
                    // and recorded. A modal box would otherwise keep the test waiting.
                    closer.Tick += (o, e) =>
                    {
                        foreach (Form f in Application.OpenForms)
                            if (f != login) { shown = true; f.Close(); return; }
                    };
                    closer.Start();
                    Sandbox.Field<TextBox>(login, "_pass").Text = Sandbox.Master;
                    Sandbox.Call(login, "Submit");
                    var ok = Sandbox.Field<Button>(login, "_ok");
                    // Pumps messages for up to 500 × 20 ms, about 10 s, until the box has appeared
                    // and the button is enabled again.
                    for (int i = 0; i < 500 && !(shown && ok.Enabled); i++) { Application.DoEvents(); Thread.Sleep(20); }
                    Assert.True(shown);
                    Assert.True(ok.Enabled);
                    // Loading failed, so the form exposes no settings.
                    Assert.Null(login.Settings);
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        [Fact]
        public void WrongPasswordsAreCountedLockedAfterTenAndForgotResetsAll()
        {
            new PackagerSettings().Save(Sandbox.Master);
            Assert.Throws<BadPasswordException>(() => PackagerSettings.Load("not-the-master"));

            // LoginForm counts each BadPasswordException.
            LoginGuard.Fail();
            Assert.Equal(1, LoginGuard.Failures);
            Assert.InRange(LoginGuard.Wait, TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(1));
            LoginGuard.Fail();
            LoginGuard.Fail();
            Assert.InRange(LoginGuard.Wait, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4));
            Assert.False(LoginGuard.Locked);

            // The loop starts at 3 because three failures are already counted. At MaxFailures the
            // guard locks with a 14 to 15 minute wait.
            for (int i = 3; i < LoginGuard.MaxFailures; i++) LoginGuard.Fail();
            Assert.True(LoginGuard.Locked);
            Assert.InRange(LoginGuard.Wait, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));

            // "Forgot the password?"
            PackagerSettings.Reset();
            Assert.False(PackagerSettings.Exists);
            Assert.Equal(0, LoginGuard.Failures);
            Assert.Equal(TimeSpan.Zero, LoginGuard.Wait);
        }

        [Fact]
        public void OldDpapiOnlyFileIsCarriedOverUnderANewPassword()
        {
            var old = new PackagerSettings { Psk = "old-psk" };
            // The legacy form is plain JSON under DPAPI only, with no container, and IsLegacy
            // detects it.
            File.WriteAllBytes(Path.Combine(AppInfo.AppDataDir, "packager.dat"), Dpapi.ProtectUser(Json.ToBytes(old)));
            Assert.True(PackagerSettings.IsLegacy);

            // LoadLegacy needs no password. Saving afterwards rewrites the file in the container
            // form under the new master password.
            var s = PackagerSettings.LoadLegacy();
            Assert.Equal("old-psk", s.Psk);
            s.Save(Sandbox.Master);

            Assert.False(PackagerSettings.IsLegacy);
            Assert.Equal("old-psk", PackagerSettings.Load(Sandbox.Master).Psk);
        }

        [Fact]
        public void ChangedMasterPasswordOpensTheSettingsAndTheOldOneNoLonger()
        {
            var s = new PackagerSettings { VpnServer = "gw.example.org" };
            s.Save(Sandbox.Master);
            // MainForm.ChangeMaster saves everything under the new password.
            s.Save("new-master-2");

            Assert.Throws<BadPasswordException>(() => PackagerSettings.Load(Sandbox.Master));
            Assert.Equal("gw.example.org", PackagerSettings.Load("new-master-2").VpnServer);
        }

        [Fact]
        public void ContainerOpensOnlyWithItsPasswordMagicAndUnchangedBytes()
        {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes("{\"psk\":\"secret\"}");
            // The box starts with the four ASCII magic bytes. Decrypt checks the magic as well as
            // the password.
            byte[] box = Container.Encrypt("CDP1", plain, "pw-12345", 1000);
            Assert.Equal("CDP1", System.Text.Encoding.ASCII.GetString(box, 0, 4));
            Assert.Equal(plain, Container.Decrypt("CDP1", box, "pw-12345"));

            Assert.Throws<BadPasswordException>(() => Container.Decrypt("CDP1", box, "pw-12346"));
            Assert.Throws<BadPasswordException>(() => Container.Decrypt("CDS1", box, "pw-12345"));
            // Input too short to hold a container is reported as BadPasswordException too, not as
            // another exception.
            Assert.Throws<BadPasswordException>(() => Container.Decrypt("CDP1", new byte[10], "pw-12345"));
            // Iteration count, salt, IV, data and the tag each.
            foreach (int i in new[] { 4, 10, 30, 45, box.Length - 1 })
            {
                byte[] bad = (byte[])box.Clone();
                // Any single-bit change fails the same way as a wrong password, so the caller
                // cannot tell tampering from a mistyped password.
                bad[i] ^= 1;
                Assert.Throws<BadPasswordException>(() => Container.Decrypt("CDP1", bad, "pw-12345"));
            }
        }
    }
}
