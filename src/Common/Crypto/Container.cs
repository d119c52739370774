using System;
using System.Security.Cryptography;
using System.Text;

namespace GalnoNo.Common.Crypto
{
    /// <summary>A wrong password, another file kind or a changed byte: the container does not open.</summary>
    public sealed class BadPasswordException : Exception
    {
        public BadPasswordException() : base(L.T("Неверный пароль или повреждённые данные.", "Wrong password or damaged data.")) { }
    }

    // Password-based container:
    //   [magic: 4][iterations: 4 LE][salt: 16][IV: 16][AES-256-CBC data][HMAC-SHA256: 32]
    // PBKDF2-HMAC-SHA256 gives 64 bytes: the AES key, then the HMAC key. The HMAC covers
    // everything before it, header included.
    public static class Container
    {
        const int SaltSize = 16, IvSize = 16, MacSize = 32;
        const int HeaderSize = 4 + 4 + SaltSize + IvSize;

        public static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        public static byte[] Encrypt(string magic, byte[] plain, string password, int iterations)
        {
            byte[] salt = Random(SaltSize), iv = Random(IvSize);
            byte[] keys = Derive(password, salt, iterations);
            try
            {
                byte[] body;
                using (Aes aes = NewAes(keys, iv))
                using (ICryptoTransform t = aes.CreateEncryptor())
                    body = t.TransformFinalBlock(plain, 0, plain.Length);

                byte[] r = new byte[HeaderSize + body.Length + MacSize];
                Encoding.ASCII.GetBytes(magic, 0, 4, r, 0);
                Buffer.BlockCopy(BitConverter.GetBytes(iterations), 0, r, 4, 4);
                Buffer.BlockCopy(salt, 0, r, 8, SaltSize);
                Buffer.BlockCopy(iv, 0, r, 8 + SaltSize, IvSize);
                Buffer.BlockCopy(body, 0, r, HeaderSize, body.Length);
                byte[] mac = Mac(keys, r, r.Length - MacSize);
                Buffer.BlockCopy(mac, 0, r, r.Length - MacSize, MacSize);
                return r;
            }
            finally { SecureBytes.Wipe(keys); }
        }

        public static byte[] Decrypt(string magic, byte[] data, string password)
        {
            // The smallest container holds one AES block.
            if (data == null || data.Length < HeaderSize + 16 + MacSize
                || Encoding.ASCII.GetString(data, 0, 4) != magic) throw new BadPasswordException();
            int iterations = BitConverter.ToInt32(data, 4);
            if (iterations <= 0) throw new BadPasswordException();

            byte[] salt = new byte[SaltSize], iv = new byte[IvSize];
            Buffer.BlockCopy(data, 8, salt, 0, SaltSize);
            Buffer.BlockCopy(data, 8 + SaltSize, iv, 0, IvSize);
            byte[] keys = Derive(password, salt, iterations);
            try
            {
                byte[] mac = Mac(keys, data, data.Length - MacSize);
                // Every byte is compared, so the time taken does not tell where they differ.
                int diff = 0;
                for (int i = 0; i < MacSize; i++) diff |= mac[i] ^ data[data.Length - MacSize + i];
                if (diff != 0) throw new BadPasswordException();

                using (Aes aes = NewAes(keys, iv))
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, HeaderSize, data.Length - HeaderSize - MacSize);
            }
            catch (CryptographicException) { throw new BadPasswordException(); }
            finally { SecureBytes.Wipe(keys); }
        }

        static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(64);
        }

        static Aes NewAes(byte[] keys, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            byte[] key = new byte[32];
            Buffer.BlockCopy(keys, 0, key, 0, 32);
            aes.Key = key;
            aes.IV = iv;
            SecureBytes.Wipe(key);
            return aes;
        }

        static byte[] Mac(byte[] keys, byte[] data, int count)
        {
            byte[] key = new byte[32];
            Buffer.BlockCopy(keys, 32, key, 0, 32);
            try { using (var h = new HMACSHA256(key)) return h.ComputeHash(data, 0, count); }
            finally { SecureBytes.Wipe(key); }
        }
    }

    // The current Windows user's DPAPI layer.
    public static class Dpapi
    {
        public static byte[] ProtectUser(byte[] data)
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        public static byte[] UnprotectUser(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
