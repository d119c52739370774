/*
 * Starts the packager. It applies Hardening, loads UI preferences, and sets up WinForms and the
 * crash handler. It then shows LoginForm, and only if that closes with OK does MainForm open with
 * the settings and master password it collected.
 */
using System;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Ui;

namespace GalnoNo.Packager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Hardening.Apply();
            UiPrefs.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Ui.InstallCrashHandler();

            using (LoginForm login = new LoginForm())
            {
                if (login.ShowDialog() != DialogResult.OK) return;
                Application.Run(new MainForm(login.Settings, login.MasterPassword));
            }
        }
    }
}
