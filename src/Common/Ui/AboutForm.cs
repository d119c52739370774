/*
 * Builds the About, License and Settings dialogs. AboutForm shows the version, author, site link
 * and a license line that depends on the embedded owner. It opens LicenseForm, which shows the
 * text that LicenseText cuts from the LICENSE.md resource for the current language. AppearanceForm
 * lets the user pick a theme and a language. Its static Run shows it, saves the choice through
 * UiPrefs, then asks for or announces a restart when the language in use changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GalnoNo.Common.Ui
{
    public sealed class AboutForm : Form
    {
        public static string LicenseLine(string owner)
        {
            // A null, empty or whitespace owner means no license is embedded, so the free-version
            // limit is shown instead of a name.
            return string.IsNullOrWhiteSpace(owner)
                ? L.T("Бесплатная версия: до 2 соединений.\nБольше соединений — по лицензии.",
                      "Free version: up to 2 connections.\nMore connections require a license.")
                : L.T("Лицензия: ", "Licensed to: ") + owner;
        }

        public AboutForm(string componentName, string licenseLine = null)
        {
            Brand.Apply(this);
            Text = L.T("О программе", "About");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 320);

            // Written free-form: the body area is wrapped content, a fixed list of
            // label y-offsets would overlap on another DPI or font scale.
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                                             Padding = new Padding(18, 12, 18, 8), WrapContents = false };
            body.Controls.Add(new Label { Text = componentName + "  ·  " + L.T("версия ", "version ") + AppInfo.Version,
                                          AutoSize = true, Font = new Font("Segoe UI Semibold", 11f), ForeColor = Brand.Navy });
            body.Controls.Add(new Label { Text = L.T("Удалённый доступ к рабочему компьютеру через VPN и RDP —\nбез ручной настройки.",
                                                     "Remote access to a work computer over VPN and RDP —\nwith no manual setup."),
                                          AutoSize = true, Margin = new Padding(3, 6, 3, 10) });
            body.Controls.Add(new Label { Text = "© " + AppInfo.Year + " " + AppInfo.Author, AutoSize = true });
            body.Controls.Add(Brand.Link(AppInfo.SiteName, delegate { Brand.OpenUrl(AppInfo.Site); }));
            // A license line passed in by the caller replaces the one built from the embedded
            // owner.
            body.Controls.Add(new Label { Text = licenseLine ?? LicenseLine(UiPrefs.Owner),
                                          AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(3, 10, 3, 3) });
            var licenseBtn = Brand.Button(L.T("Лицензионное соглашение", "License agreement"));
            licenseBtn.Click += delegate
            {
                // Each click builds a fresh dialog and disposes it once it closes.
                using (var f = new LicenseForm()) f.ShowDialog(this);
            };

            // One button serves as both Accept and Cancel, so Enter and Esc both close with OK.
            var ok = Brand.PrimaryButton("OK"); ok.DialogResult = DialogResult.OK;
            AcceptButton = ok; CancelButton = ok;
            Controls.Add(Ui.InCard(body));
            Controls.Add(Ui.Buttons(ok, licenseBtn));
            Controls.Add(Brand.Header(null));
        }
    }

    public sealed class LicenseForm : Form
    {
        public LicenseForm()
        {
            Brand.Apply(this);
            Text = L.T("Лицензионное соглашение", "License agreement");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 520);

            var text = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, BackColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                Text = LicenseText.Get()
            };
            text.Select(0, 0);          // the license opens from its beginning, not from its end
            var ok = Brand.PrimaryButton("OK");
            ok.DialogResult = DialogResult.OK;
            AcceptButton = ok;
            CancelButton = ok;
            Controls.Add(text);
            Controls.Add(Ui.Buttons(ok));
        }
    }

    public static class LicenseText
    {
        // Each language's text between its markdown fences (Russian first).
        public static string Get()
        {
            string src;
            using (var s = Brand.Resource("LICENSE.md"))
            {
                if (s == null) return "© " + AppInfo.Year + " " + AppInfo.Author + ", " + AppInfo.Site;
                using (var r = new StreamReader(s, Encoding.UTF8)) src = r.ReadToEnd();
            }

            // Splitting on the fences puts fenced text at odd indexes: "intro ```ru``` mid
            // ```en```" splits into intro, ru, mid, en and an empty tail. Index 1 is therefore the
            // first fenced block and index 3 the second.
            string[] parts = src.Replace("\r\n", "\n").Split(new[] { "```" }, StringSplitOptions.None);
            int idx = L.Ru ? 1 : 3;
            // Too few parts means the file has too few fences, so the whole source is shown. Line
            // breaks go back to CRLF because a multiline TextBox breaks lines only on CRLF.
            return parts.Length > idx ? parts[idx].Trim('\n').Replace("\n", "\r\n") : src;
        }
    }

    // Theme and language settings.
    public sealed class AppearanceForm : Form
    {
        readonly Segmented _theme, _lang;

        public AppearanceForm()
        {
            Brand.Apply(this);
            Text = L.T("Настройки", "Settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 250);

            var tl = Ui.Grid();
            // Each Segmented gets the current value, the codes to store and their captions in
            // matching order; the "auto" code stands for following Windows.
            _theme = Ui.Row<Segmented>(tl, L.T("Тема", "Theme"),
                new Segmented(UiPrefs.Theme, new[] { UiPrefs.Auto, "light", "dark" },
                              new[] { L.T("Как в Windows", "As in Windows"), L.T("Светлая", "Light"), L.T("Тёмная", "Dark") }));
            _lang = Ui.Row<Segmented>(tl, L.T("Язык", "Language"),
                new Segmented(UiPrefs.Lang, new[] { UiPrefs.Auto, "ru", "en" },
                              new[] { L.T("Как в Windows", "As in Windows"), "Русский", "English" }));
            _theme.Anchor = _lang.Anchor = AnchorStyles.Top;
            // A theme change is saved at once, together with the language already in use, so
            // UiPrefs.Changed fires before the dialog closes. The language picked here is only
            // saved when Run reads it afterwards.
            _theme.ValueChanged += delegate { UiPrefs.Save(UiPrefs.Lang, _theme.Value); };

            var ok = Brand.PrimaryButton("OK");
            ok.DialogResult = DialogResult.OK;
            AcceptButton = ok; CancelButton = ok;
            Controls.Add(Ui.CardPage(tl));
            Controls.Add(Ui.Buttons(ok));
        }

        string Lang { get { return _lang.Value; } }
        string ThemeChoice { get { return _theme.Value; } }

        // restart == null: only tell that the language changes on the next start.
        public static void Run(IWin32Window owner, Action restart = null)
        {
            bool changed;
            using (var f = new AppearanceForm())
            {
                f.ShowDialog(owner);
                // The choice is saved however the dialog closes. Save's result tells whether the
                // language in use changes and so needs a restart.
                changed = UiPrefs.Save(f.Lang, f.ThemeChoice);
            }
            if (!changed) return;

            if (restart != null)
            {
                // With a restart callback, the user is asked and the callback runs only on yes.
                // Without one, only a notice is shown.
                if (Ui.Ask(owner, L.T("Язык сменится после перезапуска программы. Перезапустить сейчас?",
                                      "The language changes after the program restarts. Restart now?")))
                    restart();
            }
            else
                Ui.Info(owner, L.T("Язык сменится при следующем запуске программы.",
                                   "The language changes the next time the program starts."));
        }
    }
}
