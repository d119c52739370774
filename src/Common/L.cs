/*
 * Picks between a Russian and an English string for all UI text. The choice lives in Ru, which the
 * static constructor sets and which every later call to Set resets; T, F and Duration read it on
 * each call.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace GalnoNo.Common
{
    // English is the default; any system language other than Russian gets it too.
    // "/lang:ru" or "/lang:en" on the command line overrides this.
    public static class L
    {
        public static bool Ru { get; private set; }

        static L()
        {
            Set("auto");
        }

        public static bool SystemRu
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"; }
        }

        public static void Set(string lang)
        {
            // An explicit "ru" or "en" wins, and anything else, such as "auto" or null, follows
            // the system UI language.
            Ru = (lang == "ru") || (lang != "en" && SystemRu);

            // The switches are read after the setting, so they override it, and the last matching
            // switch wins.
            foreach (var a in Environment.GetCommandLineArgs())
            {
                if (a.Equals("/lang:ru", StringComparison.OrdinalIgnoreCase)) Ru = true;
                else if (a.Equals("/lang:en", StringComparison.OrdinalIgnoreCase)) Ru = false;
            }
        }

        public static string T(string ru, string en)
        {
            return Ru ? ru : en;
        }

        public static string F(string ru, string en, params object[] args)
        {
            return string.Format(Ru ? ru : en, args);
        }

        public static string Duration(TimeSpan t)
        {
            if (t.TotalMinutes < 1)
                return T("меньше минуты", "less than a minute");

            // TotalHours folds days into hours: 25 h 10 min gives "25 h 10 min", 45 min gives "45
            // min", and 30 s gives the less-than-a-minute text.
            int h = (int)t.TotalHours;
            int m = t.Minutes;
            if (h == 0) return F("{0} мин", "{0} min", m);
            return F("{0} ч {1} мин", "{0} h {1} min", h, m);
        }
    }
}
