/*
 * Tests for licensing: the license page's labels in the free version, refusal of forged or damaged
 * keys, P-256 checks of signed server replies, and seat ids. Activate either accepts a key or
 * returns a verdict with Allowed and Message and stores nothing. The signature test builds its own
 * key pair with BouncyCastle to feed LicenseKey.Verify. Each test starts from Sandbox.Fresh.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GalnoNo.Common.Licensing;
using GalnoNo.Packager;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace GalnoNo.Tests
{
    public class LicenseTests
    {
        public LicenseTests() { Sandbox.Fresh(); }

        [Fact]
        public void LicenseWindowShowsTheFreeVersionAndCheckOnlyRefreshes()
        {
            var s = new PackagerSettings();
            // The page from BuildLicenseTab is disposed with the form. ShowLicense then fills the
            // _lic labels that are read below.
            using (var form = new MainForm(s, Sandbox.Master))
            using (var page = (Control)Sandbox.Call(form, "BuildLicenseTab"))
            {
                Sandbox.Call(form, "ShowLicense");
                Assert.Equal("0 of 2 used (free version)", Sandbox.Field<Label>(form, "_licSeats").Text);
                Assert.Equal("—", Sandbox.Field<Label>(form, "_licOwner").Text);
                Assert.Equal("No keys — the free version is active.", Sandbox.Field<Label>(form, "_licNote").Text);

                // The seat is reserved outside the page. The new count only shows up after
                // CheckLicense refreshes the page, and CheckedUtc stays null because no server
                // check is recorded without keys.
                LicenseManager.Reserve(s, "Ann");
                // Check on the server with no keys asks nothing and refreshes the page.
                Sandbox.Call(form, "CheckLicense");
                Assert.Equal("1 of 2 used (free version)", Sandbox.Field<Label>(form, "_licSeats").Text);
                Assert.Null(s.License.CheckedUtc);
            }
        }

        [Fact]
        public void KeyThatIsNotGenuineIsRefusedAndNothingIsAdded()
        {
            var s = new PackagerSettings();
            // A key is base64 JSON, a dot, and a base64 64-byte signature. The signature here was
            // never made by signing, so the key parses but fails verification.
            string json = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"v\":1,\"id\":\"0123456789\",\"owner\":\"Me\",\"seats\":0,\"until\":\"\",\"issued\":\"\"}"));
            string forged = json + "." + Convert.ToBase64String(new byte[64]);

            // A CRLF and a space are spliced in at offset 20, yet the result is the signature
            // message and not the damaged message, so whitespace is dropped before parsing.
            var v = LicenseManager.Activate(s, forged.Substring(0, 20) + "\r\n " + forged.Substring(20));
            Assert.False(v.Allowed);
            Assert.Equal("The key is not genuine: the signature does not match.", v.Message);

            // Text that does not parse as a key gets the damaged-key message instead.
            v = LicenseManager.Activate(s, "not a key");
            Assert.False(v.Allowed);
            Assert.Equal("The key is damaged or was not copied completely.", v.Message);

            Assert.Empty(s.License.Keys);
            Assert.Empty(LicenseManager.Keys(s));
            Assert.False(LicenseManager.Licensed(s));
        }

        [Fact]
        public void VerifyChecksP256SignaturesOfServerReplies()
        {
            // The public key is exported as X then Y, 32 bytes each, base64 of 64 bytes, which is
            // the form Verify is given.
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            byte[] xy = new byte[64];
            Buffer.BlockCopy(q.AffineXCoord.GetEncoded(), 0, xy, 0, 32);
            Buffer.BlockCopy(q.AffineYCoord.GetEncoded(), 0, xy, 32, 32);
            string publicKey = Convert.ToBase64String(xy);

            byte[] reply = Encoding.UTF8.GetBytes("{\"ok\":true,\"nonce\":\"00\"}");
            var signer = new ECDsaSigner();
            signer.Init(true, pair.Private);
            // ECDsaSigner signs the SHA-256 hash and returns r and s. These are packed as a DER
            // SEQUENCE of two INTEGERs, and DerToP1363 turns that into a fixed 64-byte r‖s.
            var rs = signer.GenerateSignature(SHA256.Create().ComputeHash(reply));
            byte[] der = new DerSequence(new DerInteger(rs[0]), new DerInteger(rs[1])).GetEncoded();

            byte[] sig = LicenseKey.DerToP1363(der);
            Assert.Equal(64, sig.Length);
            Assert.True(LicenseKey.Verify(publicKey, reply, sig));

            // Flipping one bit of the reply, passing a null signature, or verifying against
            // another key must each return false rather than throw.
            reply[3] ^= 1;
            Assert.False(LicenseKey.Verify(publicKey, reply, sig));
            Assert.False(LicenseKey.Verify(publicKey, reply, null));
            Assert.False(LicenseKey.Verify(LicenseConfig.ServerKey, reply, sig));
            // A SEQUENCE that declares 3 content bytes but is followed by only 2 throws
            // FormatException.
            Assert.Throws<FormatException>(() => LicenseKey.DerToP1363(new byte[] { 0x30, 0x03, 0x02, 0x01 }));
        }

        [Fact]
        public void SeatIdIsStableAndHidesTheEmployee()
        {
            // Line breaks inside the key do not change the id. A different employee or key gives a
            // different id, and the employee text does not appear in the result.
            string a = LicenseKey.SeatId("KEY-1", "ann lee");
            Assert.Equal(a, LicenseKey.SeatId("KEY\r\n-1", "ann lee"));
            Assert.NotEqual(a, LicenseKey.SeatId("KEY-1", "bob"));
            Assert.NotEqual(a, LicenseKey.SeatId("KEY-2", "ann lee"));
            Assert.DoesNotContain("ann", a);
        }
    }
}
