/*
 * Builds the dialog shown after access has been created. It shows the label, the output folder and
 * the archive name, and the install code in a large read-only box with a copy button. Below that
 * come numbered next steps that name the VPN account. Every visible string goes through L.T or L.F
 * with a Russian and an English text. Done closes the dialog with OK, and Open folder starts
 * Explorer on the output folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Ui;

namespace GalnoNo.Packager
{
    public sealed class ResultForm : Form
    {
        public ResultForm(GeneratedFiles files, string label, string vpnUser)
        {
            Brand.Apply(this);
            Text = L.T("Доступ создан", "Access created");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 500);

            // Flowing top-down without wrapping keeps a single column. AutoScroll lets the column
            // scroll when its content is taller than the 500-pixel client area.
            FlowLayoutPanel body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(18, 12, 18, 8),
                AutoScroll = true
            };
            body.Controls.Add(Ui.Section(label));
            body.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Text = L.F("Папка:  {0}\nАрхив:  {1}", "Folder:  {0}\nArchive:  {1}",
                    files.Folder, Path.GetFileName(files.ServerZip))
            });
            body.Controls.Add(Ui.Section(L.T("Код установки", "Install code")));
            FlowLayoutPanel codeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            // ReadOnly still lets the user select and copy the code by hand if the Copy button
            // fails.
            TextBox box = new TextBox
            {
                Text = files.InstallCode,
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font("Consolas", 16, FontStyle.Bold),
                ForeColor = Brand.Navy,
                Width = 240,
                TextAlign = HorizontalAlignment.Center
            };
            Button copy = Brand.Button(L.T("Копировать", "Copy"));
            copy.Margin = new Padding(8, 8, 3, 3);
            copy.Click += delegate
            {
                // Clipboard.SetText throws if the clipboard can't be opened, and that error is
                // ignored. The button text changes to Copied only when the call returned.
                try { Clipboard.SetText(files.InstallCode); copy.Text = L.T("Скопировано", "Copied"); }
                catch { }
            };
            codeRow.Controls.Add(box);
            codeRow.Controls.Add(copy);
            body.Controls.Add(codeRow);
            body.Controls.Add(Ui.Hint(L.T(
                "Код больше нигде не сохраняется — запишите его сейчас.",
                "The code is not stored anywhere — write it down now.")));
            body.Controls.Add(Ui.Section(L.T("Что дальше", "Next steps")));
            body.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Text = L.F(
                    "1. Отдайте сотруднику архив (почта, флешка, общая папка), а код установки сообщите отдельно — по телефону.\n" +
                    "2. Сотрудник в офисе запускает GalnoNo Server на своём рабочем ПК, вводит код и свой пароль Windows. Программа сама создаст ему GalnoNo Client для дома.\n" +
                    "3. После установки придёт письмо с адресом рабочего ПК (если указан адрес для журнала). На VPN-шлюзе разрешите учётке «{0}» только этот адрес, порт TCP 3389.",
                    "1. Give the employee the archive (e-mail, USB stick, shared folder) and tell them the install code separately — by phone.\n" +
                    "2. At the office the employee runs GalnoNo Server on their work PC and enters the code and their Windows password. The program creates GalnoNo Client for home by itself.\n" +
                    "3. After setup you will get an e-mail with the work PC address (if a log e-mail is set). On the VPN gateway allow the account “{0}” only that address, TCP port 3389.",
                    vpnUser)
            });
            Button open = Brand.Button(L.T("Открыть папку", "Open folder"));
            open.Click += delegate
            {
                // Explorer is started by its full path in the Windows folder. The folder is quoted
                // so a path with spaces arrives as one argument. Any start failure is ignored.
                try { System.Diagnostics.Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + files.Folder + "\""); }
                catch { }
            };
            Button done = Brand.PrimaryButton(L.T("Готово", "Done"));
            // Setting DialogResult makes the button close the dialog with OK, and AcceptButton
            // lets Enter press it.
            done.DialogResult = DialogResult.OK;
            AcceptButton = done;

            // Content area between the bar above and the buttons at the bottom.
            this.Controls.Add(Ui.InCard(body, false));
            this.Controls.Add(Ui.Buttons(done, open));
            // The bar is added last so it sits above (z-order docking).
            this.Controls.Add(Brand.Header());
        }
    }
}
