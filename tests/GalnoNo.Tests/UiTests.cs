/*
 * UI tests for the protocol switch on the settings page and for the license text in each language.
 * Pick clicks the button inside a Segmented control whose text matches, and First throws if no
 * button matches. The form is shown before any Visible check, because a control on a form that is
 * not shown reports Visible as false. Each test starts from Sandbox.Fresh.
 */
using System.Linq;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Ui;
using GalnoNo.Packager;
using Xunit;

namespace GalnoNo.Tests
{
    public class UiTests
    {
        public UiTests() { Sandbox.Fresh(); }

        static void Pick(Segmented seg, string title)
        {
            seg.Controls.OfType<Button>().First(b => b.Text == title).PerformClick();
        }

        [Fact]
        public void ProtocolSwitchShowsThePskRowOnlyForL2tp()
        {
            // No gateway yet: the main window opens on Settings.
            using (var form = new MainForm(new PackagerSettings(), Sandbox.Master))
            {
                form.Show();
                Application.DoEvents();
                // Index 2 of the _tabs pages is the Settings page opened when no gateway is set.
                Assert.Equal(2, Sandbox.Field<Pages>(form, "_tabs").SelectedIndex);
                var proto = Sandbox.Field<Segmented>(form, "_vpnProto");
                var psk = Sandbox.Field<TextBox>(form, "_psk");
                var pskRow = psk.Parent;
                var grid = (TableLayoutPanel)pskRow.Parent;
                // The pre-shared key label sits in column 0 of the key's row, and the protocol
                // hint sits in column 0 of the row below it.
                var pskLabel = grid.GetControlFromPosition(0, grid.GetPositionFromControl(pskRow).Row);
                var hint = grid.GetControlFromPosition(0, grid.GetPositionFromControl(pskRow).Row + 1);
                Assert.Equal("Pre-shared key", pskLabel.Text);
                Assert.True(pskRow.Visible && pskLabel.Visible);

                // IKEv2 and SSTP hide both the key row and its label and change the hint. Choosing
                // L2TP/IPsec shows both again.
                Pick(proto, "IKEv2");
                Assert.Equal("ikev2", proto.Value);
                Assert.False(pskRow.Visible || pskLabel.Visible);
                Assert.StartsWith("IKEv2 is fast", hint.Text);

                Pick(proto, "SSTP");
                Assert.False(pskRow.Visible);
                Assert.StartsWith("SSTP runs over port 443", hint.Text);

                Pick(proto, "L2TP/IPsec");
                Assert.True(pskRow.Visible && pskLabel.Visible);
                Assert.StartsWith("L2TP/IPsec with a pre-shared key", hint.Text);
            }
        }

        [Fact]
        public void LicenseTextFollowsTheLanguage()
        {
            // LicenseText.Get follows the language last set with L.Set. The English text is also
            // expected to contain no ``` fences.
            L.Set("ru");
            Assert.Contains("Бесплатная версия", LicenseText.Get());
            Assert.DoesNotContain("free version", LicenseText.Get());
            L.Set("en");
            Assert.Contains("The free version issues up to 2 connections", LicenseText.Get());
            Assert.DoesNotContain("```", LicenseText.Get());
        }
    }
}
