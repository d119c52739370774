using System;
using System.IO;
using System.Reflection;
using GalnoNo.Common;
using GalnoNo.Common.Models;
using GalnoNo.Packager;
using Xunit;

// The tests share one application-data folder and the Users folder beside the exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoNo.Tests
{
    /// <summary>Gives the tests an application-data folder of their own and empties it for each.</summary>
    static class Sandbox
    {
        public const string Master = "master-pass-1";

        static Sandbox()
        {
            // Mono takes the application-data folder from XDG_CONFIG_HOME.
            string root = Path.Combine(Path.GetTempPath(), "galnono-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            L.Set("en");
        }

        public static void Fresh()
        {
            foreach (string f in Directory.GetFiles(AppInfo.AppDataDir)) File.Delete(f);
            if (Directory.Exists(PackagerSettings.UsersDir)) Directory.Delete(PackagerSettings.UsersDir, true);
            L.Set("en");
        }

        /// <summary>Settings as an admin fills them in before the first Create.</summary>
        public static PackagerSettings Filled()
        {
            var s = new PackagerSettings { VpnServer = "vpn.example.org", Psk = "shared-key", VpnSources = "10.10.0.0/24" };
            s.Smtp = new MailSettings { SmtpHost = "127.0.0.1", SmtpPort = 2525, Ssl = false, SmtpUser = "admin@example.org" };
            return s;
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>MainForm's key of an entry's install code in the settings.</summary>
        public static string CodeKey(IssuedEntry e)
        {
            return (string)typeof(MainForm).GetMethod("CodeKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { e });
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }
}
