using System;
using System.Diagnostics;
using System.Threading;

namespace GalnoNo.Common
{
    // Keeps to one running instance per mutex name.
    public static class SingleInstance
    {
        public const string RestartArg = "/restarted";

        // The restart from a language/theme change: the old process has not
        // closed its mutex yet, so give it a moment instead of just leaving.
        public static bool IsRestart
        {
            get
            {
                foreach (var a in Environment.GetCommandLineArgs())
                    if (a.Equals(RestartArg, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        // Returns the mutex; owned == false means another instance is
        // already running.
        public static Mutex Acquire(string name, out bool owned)
        {
            // owned is false when the name already exists. The caller keeps the returned mutex for
            // the life of the process; closing it frees the name.
            var m = new Mutex(true, name, out owned);
            if (!owned && IsRestart)
            {
                // Waits up to 15 s for the old process. If that process exits without releasing,
                // the abandoned mutex is still acquired.
                try { owned = m.WaitOne(15000); }
                catch (AbandonedMutexException) { owned = true; }
            }
            return m;
        }

        // A copy of the running program with fixed arguments, for a restart.
        public static void StartAgain(string args)
        {
            try
            {
                // RestartArg makes the new copy wait in Acquire. A failure to start is swallowed,
                // so no restart happens.
                Process.Start(new ProcessStartInfo(AppInfo.ExePath,
                    (args + " " + RestartArg).Trim()) { UseShellExecute = false });
            }
            catch { }
        }
    }
}
