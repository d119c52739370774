using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace GalnoNo.Common.Licensing
{
    /// <summary>
    /// A licence key is base64(LicenseData JSON) "." base64(r || s), the vendor's ECDSA P-256
    /// signature over the JSON bytes. Mail may break it into lines; Normalize joins it back.
    /// </summary>
    public static class LicenseKey
    {
        public static bool Configured { get { return !string.IsNullOrEmpty(LicenseConfig.PublicKey); } }

        public static string Normalize(string key)
        {
            var sb = new StringBuilder();
            foreach (char c in key ?? "")
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        public static LicenseData Parse(string key, out string why)
        {
            string damaged = L.T("Ключ повреждён или скопирован не полностью.", "The key is damaged or was not copied completely.");
            why = null;
            string[] parts = Normalize(key).Split('.');
            byte[] json, sig;
            try
            {
                if (parts.Length != 2) throw new FormatException();
                json = Convert.FromBase64String(parts[0]);
                sig = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException) { why = damaged; return null; }
            if (!Verify(LicenseConfig.PublicKey, json, sig))
            {
                why = L.T("Ключ не подлинный: подпись не сходится.", "The key is not genuine: the signature does not match.");
                return null;
            }
            try { return Json.FromBytes<LicenseData>(json); }
            catch { why = damaged; return null; }
        }

        /// <summary>The seat sent to the server: HMAC of the label key under the licence key.</summary>
        public static string SeatId(string key, string labelKey)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Normalize(key))))
            {
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes(labelKey ?? ""));
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(mac[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool Verify(string publicKey, byte[] data, byte[] signature)
        {
            if (publicKey == null || data == null || signature == null || signature.Length != 64) return false;
            try
            {
                byte[] xy = Convert.FromBase64String(publicKey);
                if (xy.Length != 64) return false;
                X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
                var domain = new ECDomainParameters(p.Curve, p.G, p.N, p.H);
                var q = p.Curve.ValidatePoint(new BigInteger(1, xy, 0, 32), new BigInteger(1, xy, 32, 32));
                var signer = new ECDsaSigner();
                signer.Init(false, new ECPublicKeyParameters(q, domain));
                byte[] hash;
                using (SHA256 s = SHA256.Create()) hash = s.ComputeHash(data);
                return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
            }
            catch { return false; }
        }

        /// <summary>DER SEQUENCE { INTEGER r, INTEGER s } to r || s, 32 bytes each.</summary>
        public static byte[] DerToP1363(byte[] der)
        {
            try
            {
                Asn1Sequence seq = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(der));
                if (seq.Count == 2)
                {
                    byte[] r = new byte[64];
                    for (int i = 0; i < 2; i++)
                    {
                        byte[] v = DerInteger.GetInstance(seq[i]).PositiveValue.ToByteArrayUnsigned();
                        if (v.Length > 32) throw new FormatException();
                        Buffer.BlockCopy(v, 0, r, i * 32 + 32 - v.Length, v.Length);
                    }
                    return r;
                }
            }
            catch (Exception) { }
            // LicenseManager takes a FormatException as a reply without a usable signature.
            throw new FormatException("DER");
        }
    }
}
