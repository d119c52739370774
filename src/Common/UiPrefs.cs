using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace GalnoNo.Common
{
    // Part of the configuration that may be read before authorisation:
    // nothing in it is a secret.
    [DataContract]
    public sealed class PublicInfo
    {
        /// <summary>
        /// Null fields are left out of the JSON. The serialized form must stay within the 4 KiB
        /// info limit of Payload.WithInfo.
        /// </summary>
        [DataMember(Name = "lang", Order = 1, EmitDefaultValue = false)]               public string Lang;
        [DataMember(Name = "theme", Order = 2, EmitDefaultValue = false)]              public string Theme;
        [DataMember(Name = "owner", Order = 3, EmitDefaultValue = false)]              public string Owner;

        public byte[] ToBytes() { return Json.ToBytes(this); }
    }

    // UI preferences shared by client and server: language and theme.
    // The choice is saved to ui.json in the user's application data folder.
    public static class UiPrefs
    {
        public const string Auto = "auto";

        // Written into the image by the signer, so the first window is in the
        // right language.
        public static PublicInfo Embedded { get; private set; }

        public static string Owner
        {
            get
            {
                // A blank owner is reported as null, which LicenseLine shows as the free version.
                return string.IsNullOrWhiteSpace(Embedded?.Owner) ? null : Embedded.Owner;
            }
        }

        public static string Lang { get; private set; } = UiPrefs.Auto;
        public static string Theme { get; private set; } = UiPrefs.Auto;

        public static event Action Changed;

        static string FilePath
        {
            get { return Path.Combine(AppInfo.AppDataDir, "ui.json"); }
        }

        public static void Init()
        {
            // The info is embedded under either the server or the client tag; the
            // language must be resolved before the first window.
            try
            {
                // ServerTag is tried first. With neither tag present, Embedded stays null and both
                // settings become "auto".
                byte[] d = Payload.ReadSelfInfo(Payload.ServerTag) ?? Payload.ReadSelfInfo(Payload.ClientTag);
                if (d != null) Embedded = Json.FromBytes<PublicInfo>(d);
                // Capped at 120 characters because it comes from the image and is shown in
                // windows.
                if (Embedded?.Owner != null) Embedded.Owner = Hardening.Clean(Embedded.Owner, 120);
            }
            catch { Embedded = null; }

            // Anything other than the two named values becomes "auto".
            Lang = Norm(Embedded?.Lang, "ru", "en");
            Theme = Norm(Embedded?.Theme, "light", "dark");

            // The saved choice is allowed to be newer than the embedded one, so the saved
            // file wins.
            try
            {
                if (File.Exists(FilePath))
                {
                    var s = Json.FromBytes<Stored>(File.ReadAllBytes(FilePath));
                    // A null field in the saved file keeps the embedded value.
                    if (s != null && s.Lang != null) Lang = Norm(s.Lang, "ru", "en");
                    if (s != null && s.Theme != null) Theme = Norm(s.Theme, "light", "dark");
                }
            }
            catch { }

            // Runs last, so L follows the merged choice; command-line flags still override it.
            L.Set(Lang);
        }

        static string Norm(string v, string a, string b)
        {
            return (v == a || v == b) ? v : UiPrefs.Auto;
        }

        // Returns true when the new choice means the program must restart for
        // it to be complete (the language differs from what is in use).
        // Persistence failures are ignored: the choice still applies for the
        // current session, an unwritable config must not break the program.
        public static bool Save(string lang, string theme)
        {
            lang = Norm(lang, "ru", "en");
            theme = Norm(theme, "light", "dark");
            bool oldRu = L.Ru;
            // Same rule as L.Set. L.Ru itself is left unchanged, so the new language takes effect
            // only after a restart. A theme change never asks for one.
            bool newRu = (lang == "ru") || (lang != "en" && L.SystemRu);
            bool restart = oldRu != newRu;
            Lang = lang;
            Theme = theme;
            try { File.WriteAllBytes(FilePath, Json.ToBytes(new Stored { Lang = lang, Theme = theme })); }
            catch { /* read-only media: unsaved, but still applied now */ }
            // Raised even when writing failed or nothing changed.
            if (Changed != null) Changed();
            return restart;
        }

        [DataContract]
        sealed class Stored
        {
            /// <summary>
            /// Without EmitDefaultValue=false, null is written out and read back as null, which
            /// Init skips.
            /// </summary>
            [DataMember(Name = "lang", Order = 1)]  public string Lang;
            [DataMember(Name = "theme", Order = 2)] public string Theme;
        }
    }
}
