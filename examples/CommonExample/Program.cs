using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Ui;

namespace GalnoNo.CommonExample
{
    // How GalnoNo Server and Client start with GalnoNo.Common: the saved theme and language, one
    // running copy, and the theme and language dialog with a restart.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            UiPrefs.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool owned;
            // Another copy is running: leave at once. The mutex is held until the window closes.
            using (Mutex one = SingleInstance.Acquire("GalnoNo.CommonExample", out owned))
            {
                if (!owned) return;

                var form = new Form();
                Brand.Apply(form);
                form.Text = L.T("Пример GalnoNo.Common", "GalnoNo.Common example");
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new Size(420, 160);
                var appearance = Brand.PrimaryButton(L.T("Тема и язык…", "Theme and language…"));
                // A new language restarts the example: the new copy waits for this one to let go.
                appearance.Click += delegate
                {
                    AppearanceForm.Run(form, () => { SingleInstance.StartAgain(""); Application.Exit(); });
                };
                form.Controls.Add(Ui.Buttons(appearance));
                form.Controls.Add(Brand.Header(L.T("пример библиотеки", "library example")));
                Application.Run(form);
            }
        }
    }
}
