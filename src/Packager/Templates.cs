/*
 * Reads GalnoNo.pak from the executable's folder. It accepts the file only if its SHA-256 equals
 * PakHash.Sha256 and it starts with the eight ASCII bytes CDPAK001. The bytes after that header go
 * to Payload.Unpack, which yields the client and server byte arrays. Check runs the same load and
 * turns any exception into its message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GalnoNo.Common;

namespace GalnoNo.Packager
{
    static class Templates
    {
        public const string FileName = "GalnoNo.pak";

        static readonly byte[] Magic = Encoding.ASCII.GetBytes("CDPAK001");

        public static string PakPath { get { return Path.Combine(AppInfo.ExeDir, FileName); } }

        public static void Load(out byte[] client, out byte[] server)
        {
            if (!File.Exists(PakPath))
                throw new InvalidOperationException(
                    L.F("Рядом с упаковщиком нет файла {0}.", "{0} was not found next to the packager.", FileName));

            byte[] data = File.ReadAllBytes(PakPath);
            string hash;
            using (SHA256 s = SHA256.Create())
                hash = BitConverter.ToString(s.ComputeHash(data)).Replace("-", "");
            if (!string.Equals(hash, PakHash.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.F(
                    "Файл {0} повреждён, подменён или от другой версии упаковщика. Возьмите {0} из того же архива, что и GalnoNo Packager.exe.",
                    "{0} is damaged, replaced or from another packager version. Use {0} from the same archive as GalnoNo Packager.exe.",
                    FileName));
            for (int i = 0; i < Magic.Length; i++)
                if (data.Length < Magic.Length || data[i] != Magic[i]) throw new InvalidOperationException("GalnoNo.pak: bad format");

            byte[] payload = new byte[data.Length - Magic.Length];
            Buffer.BlockCopy(data, Magic.Length, payload, 0, payload.Length);
            // An empty server part is rejected, but the client part may be empty.
            if (!Payload.Unpack(payload, out client, out server) || server.Length == 0)
                throw new InvalidOperationException("GalnoNo.pak: bad format");
        }

        // Returns an error message, or null if the package loads.
        public static string Check()
        {
            try { byte[] c, s; Load(out c, out s); return null; }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
