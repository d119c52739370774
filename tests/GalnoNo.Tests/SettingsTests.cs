using System;
using System.IO;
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
            Assert.False(PackagerSettings.Exists);
            // LoginForm.Submit in create mode.
            var s = new PackagerSettings { VpnServer = "vpn.example.org" };
            s.Save(Sandbox.Master);

            Assert.True(PackagerSettings.Exists);
            Assert.False(PackagerSettings.IsLegacy);
            Assert.Equal("vpn.example.org", PackagerSettings.Load(Sandbox.Master).VpnServer);
        }
    }
}
