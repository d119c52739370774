using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using GalnoNo.Common;
using GalnoNo.Common.Crypto;
using GalnoNo.Common.Models;

namespace GalnoNo.Packager
{
    /// <summary>What Create made for one employee.</summary>
    public sealed class GeneratedFiles
    {
        public string Folder;
        public string ServerZip;
        public string InstallCode;
    }

    /// <summary>
    /// Builds the employee's "GalnoNo Server.exe": the server template with the config, sealed
    /// with the install code, and the client template baked in, then zips it.
    /// </summary>
    public static class Generator
    {
        public const string ServerExe = "GalnoNo Server.exe";

        /// <summary>Header of the sealed config; the server opens it with the install code.</summary>
        public const string Magic = "CDS1";

        const int Iterations = 600000;

        // 32 signs without 0/O and 1/I, which sound or look alike when read out on the phone.
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string FolderFor(string label)
        {
            var sb = new StringBuilder();
            foreach (char c in label ?? "")
                sb.Append(c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            // Windows drops trailing dots and blanks from folder names, and ".." is no name.
            string name = sb.ToString().Trim().TrimEnd('.', ' ');
            return Path.Combine(PackagerSettings.UsersDir, name.Length > 0 ? name : "_");
        }

        public static GeneratedFiles Create(ServerConfig config)
        {
            byte[] client, server;
            Templates.Load(out client, out server);

            string code = NewCode();
            string folder = FolderFor(config.Label);
            Directory.CreateDirectory(folder);

            byte[] json = Json.ToBytes(config);
            try
            {
                byte[] sealedConfig = Container.Encrypt(Magic, json, code, Iterations);
                byte[] data = Payload.WithInfo(config.Ui != null ? config.Ui.ToBytes() : null,
                                               Payload.Pack(sealedConfig, client));
                string exe = Path.Combine(folder, ServerExe);
                Payload.Write(server, Payload.ServerTag, data, exe);

                string zip = Path.Combine(folder, Path.GetFileName(folder) + ".zip");
                if (File.Exists(zip)) File.Delete(zip);
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(exe, ServerExe);

                return new GeneratedFiles { Folder = folder, ServerZip = zip, InstallCode = code };
            }
            finally { SecureBytes.Wipe(json); }
        }

        // 12 letters in three groups of four, 60 bits: XXXX-XXXX-XXXX.
        static string NewCode()
        {
            byte[] rnd = Container.Random(12);
            var sb = new StringBuilder(14);
            for (int i = 0; i < rnd.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(CodeLetters[rnd[i] % CodeLetters.Length]);
            }
            SecureBytes.Wipe(rnd);
            return sb.ToString();
        }
    }
}
