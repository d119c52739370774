/*
 * Stores the packager settings as JSON wrapped twice. Container.Encrypt first applies the master
 * password and the CDP1 header, then DPAPI protects the result for the current Windows user, in
 * packager.dat under the app data folder. Load undoes both layers. IsLegacy and LoadLegacy read
 * files whose DPAPI layer holds JSON with no header. LoginGuard keeps its own DPAPI-protected file
 * with a failure count and a wait-until time, which give growing delays and then a lock-out. Reset
 * deletes both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using GalnoNo.Common;
using GalnoNo.Common.Crypto;
using GalnoNo.Common.Models;

namespace GalnoNo.Packager
{
    [DataContract]
    public sealed class PackagerSettings
    {
        [DataMember(Name = "vpnServer")] public string VpnServer = "";
        [DataMember(Name = "psk")] public string Psk = "";
        [DataMember(Name = "vpnSources")] public string VpnSources = "";
        [DataMember(Name = "smtp")] public MailSettings Smtp = new MailSettings();
        [DataMember(Name = "vpnProtocol")] public string VpnProtocol = GalnoNo.Common.Models.VpnProtocol.L2tp;

        [DataMember(Name = "employeeLang")] public string EmployeeLang = UiPrefs.Auto;
        [DataMember(Name = "employeeTheme")] public string EmployeeTheme = UiPrefs.Auto;

        [DataMember(Name = "license")] public LicenseState License = new LicenseState();

        [DataMember(Name = "notes")] public Dictionary<string, string> Notes = new Dictionary<string, string>();
        [DataMember(Name = "codes")] public Dictionary<string, string> Codes = new Dictionary<string, string>();

        /// <summary>
        /// Runs after deserialization and replaces each null member with the default its
        /// initializer gives, so a loaded object has no nulls here. It also passes the protocol
        /// string through VpnProtocol.Norm.
        /// </summary>
        [OnDeserialized]
        void Fix(StreamingContext c)
        {
            if (Smtp == null) Smtp = new MailSettings();
            if (License == null) License = new LicenseState();
            if (Notes == null) Notes = new Dictionary<string, string>();
            if (Codes == null) Codes = new Dictionary<string, string>();
            VpnProtocol = GalnoNo.Common.Models.VpnProtocol.Norm(VpnProtocol);
            if (EmployeeLang == null) EmployeeLang = UiPrefs.Auto;
            if (EmployeeTheme == null) EmployeeTheme = UiPrefs.Auto;
        }

        /// <summary>
        /// Header found at the start of the DPAPI-unwrapped bytes. IsLegacy looks for it there, and
        /// Load and Save pass it to Container.
        /// </summary>
        public const string Magic = "CDP1";

        static string FilePath
        {
            get { return Path.Combine(AppInfo.AppDataDir, "packager.dat"); }
        }

        public static bool Exists { get { return File.Exists(FilePath); } }

        // Only the DPAPI layer: used to tell an old (pre-container) file apart.
        public static bool IsLegacy
        {
            get
            {
                try
                {
                    byte[] inner = Dpapi.UnprotectUser(File.ReadAllBytes(FilePath));
                    // Legacy means the inner bytes are shorter than four or don't start with CDP1,
                    // for example JSON that begins with '{'. A missing file or a DPAPI failure
                    // falls into the catch and gives false.
                    try { return inner.Length < 4 || System.Text.Encoding.ASCII.GetString(inner, 0, 4) != Magic; }
                    finally { SecureBytes.Wipe(inner); }
                }
                catch { return false; }
            }
        }

        public static PackagerSettings LoadLegacy()
        {
            try
            {
                byte[] inner = Dpapi.UnprotectUser(File.ReadAllBytes(FilePath));
                // Any failure, from reading the file to parsing it, returns default settings
                // instead of throwing.
                try { return Json.FromBytes<PackagerSettings>(inner) ?? new PackagerSettings(); }
                finally { SecureBytes.Wipe(inner); }
            }
            catch { return new PackagerSettings(); }
        }

        public static PackagerSettings Load(string masterPassword)
        {
            byte[] inner;
            // A missing file or a DPAPI failure comes out as BadPasswordException rather than as a
            // file or crypto error.
            try { inner = Dpapi.UnprotectUser(File.ReadAllBytes(FilePath)); }
            catch { throw new BadPasswordException(); }
            // The finally wipes the inner bytes even when Container.Decrypt or the JSON parse
            // throws.
            try
            {
                byte[] json = Container.Decrypt(Magic, inner, masterPassword);
                try { return Json.FromBytes<PackagerSettings>(json) ?? new PackagerSettings(); }
                finally { SecureBytes.Wipe(json); }
            }
            finally { SecureBytes.Wipe(inner); }
        }

        public void Save(string masterPassword)
        {
            byte[] json = Json.ToBytes(this);
            try
            {
                byte[] encrypted = Container.Encrypt(Magic, json, masterPassword, 600000);
                byte[] dpapi = Dpapi.ProtectUser(encrypted);
                // The new bytes go to a .tmp file first, so a failed write leaves the existing
                // packager.dat untouched. Only after that write succeeds is the old file deleted
                // and the temp file renamed into place.
                string tmp = FilePath + ".tmp";
                File.WriteAllBytes(tmp, dpapi);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            finally { SecureBytes.Wipe(json); }
        }

        public static void Reset()
        {
            // Errors deleting the settings file are ignored. The failure counter is cleared too,
            // so a reset starts with no delay or lock-out.
            try { File.Delete(FilePath); } catch { }
            LoginGuard.Reset();
        }

        public static string UsersDir { get { return Path.Combine(AppInfo.ExeDir, "Users"); } }
    }

    // How many wrong master passwords in a row are allowed. Every failed attempt gets a delay
    // (1s, 2s, 4s ... up to 60s); after MaxFailures further attempts wait for LockTime.
    internal static class LoginGuard
    {
        public const int MaxFailures = 10;

        /// <summary>
        /// Wait applied once the count reaches MaxFailures. It is also the ceiling Wait uses when
        /// the stored time lies too far ahead.
        /// </summary>
        static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

        [DataContract]
        sealed class State
        {
            [DataMember(Name = "fails")] public int Fails;
            [DataMember(Name = "untilUtc")] public string UntilUtc;
        }

        static string FilePath { get { return Path.Combine(AppInfo.AppDataDir, "packager.lock"); } }

        static State Load()
        {
            try
            {
                // A missing, unreadable or unparsable lock file gives a fresh State with zero
                // failures and no wait time.
                if (File.Exists(FilePath))
                    return Json.FromBytes<State>(Dpapi.UnprotectUser(File.ReadAllBytes(FilePath))) ?? new State();
            }
            catch { }
            return new State();
        }

        static void Save(State s)
        {
            // Write errors are ignored, so a failure that can't be saved leaves no count or delay
            // behind.
            try { File.WriteAllBytes(FilePath, Dpapi.ProtectUser(Json.ToBytes(s))); } catch { }
        }

        public static int Failures { get { return Load().Fails; } }

        public static TimeSpan Wait
        {
            get
            {
                State s = Load();
                if (string.IsNullOrEmpty(s.UntilUtc)) return TimeSpan.Zero;
                DateTime until;
                if (!DateTime.TryParse(s.UntilUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out until))
                    return TimeSpan.Zero;
                TimeSpan left = until.ToUniversalTime() - DateTime.UtcNow;
                if (left > LockTime) left = LockTime;   // the clock was moved back
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// True only at MaxFailures or more with time still left. Below that, Wait can be positive
        /// from a short delay while Locked stays false.
        /// </summary>
        public static bool Locked { get { return Load().Fails >= MaxFailures && Wait > TimeSpan.Zero; } }

        public static void Fail()
        {
            State s = Load();
            // The count restarts from zero whenever it is already at MaxFailures, so the next
            // failure after a lock-out gets a one-second delay again.
            if (s.Fails >= MaxFailures) s.Fails = 0;   // a new attempt after the lock-out has expired
            s.Fails++;
            // The delay is 2^(Fails-1) seconds, capped at 60. Fails 1 gives 1s and 3 gives 4s,
            // while 7 gives 64, capped to 60s. At 10 the delay is LockTime, which is 15 minutes.
            TimeSpan delay = s.Fails >= MaxFailures
                ? LockTime
                : TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Min(6, s.Fails - 1)));
            // The round-trip "o" format keeps the UTC kind, which matches the RoundtripKind parse
            // in Wait.
            s.UntilUtc = DateTime.UtcNow.Add(delay).ToString("o");
            Save(s);
        }

        public static void Reset()
        {
            try { File.Delete(FilePath); } catch { }
        }
    }
}
