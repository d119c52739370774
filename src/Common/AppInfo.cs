using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace GalnoNo.Common
{
    public static class AppInfo
    {
        public const string Product = "GalnoNo";
        public const string Author = "Valdavik";
        public const string Site = "https://galririo.example";
        public const string SiteName = "galririo.example";
        public const string Year = "2026";

        public static string Version
        {
            get
            {
                Version v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public static string ExePath
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        public static string ExeDir
        {
            get { return Path.GetDirectoryName(ExePath); }
        }

        public static string AppDataDir
        {
            get
            {
                // Runs on every read. CreateDirectory does nothing when the folder exists, so
                // callers can write into the result straight away.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Product);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    // Native-DLL search hardening. Call BEFORE any P/Invoke or UI.
    //   * SetDefaultDllDirectories(SYSTEM32) — LoadLibrary for a bare DLL
    //     name skips the CWD and the application directory.
    //   * SetDllDirectory("")               — drops the CWD from the
    //     remaining search order.
    public static class Hardening
    {
        const int LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDefaultDllDirectories(int directoryFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string path);

        public static void Apply()
        {
            try { SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32); }
            catch { /* best effort; keeps working on hosts that lack it */ }
            try { SetDllDirectory(""); }
            catch { }
        }

        // Absolute path of a system tool; never resolved via PATH.
        public static string SystemExe(string name)
        {
            return Path.Combine(Environment.SystemDirectory, name);
        }

        // Drops control characters and caps the length of an untrusted string.
        public static string Clean(string s, int max = 128)
        {
            // Null and empty come back unchanged. The cap counts kept characters and Trim runs
            // after it, so the result can be shorter than max: "  ab\tc " gives "abc".
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                if (sb.Length >= max) break;
                if (!char.IsControl(c)) sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
