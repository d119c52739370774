/*
 * Builds a new employee's remote-access package from one window, and keeps the package settings
 * and the issue journal under a master password. The constructor builds the employee,
 * issued-access and settings tabs, whose controls are held in fields. SaveSettings copies those
 * controls into the shared PackagerSettings and writes it with the master password; almost every
 * action calls it after changing state. CreateFiles validates the input, reserves a license seat
 * through LicenseManager, fills a ServerConfig and passes it to Generator. It then adds an
 * IssuedLog entry and stores the install code in the settings under a date-and-label key. The
 * issued tab and the separate license window read back that journal and the key list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Models;
using GalnoNo.Common.Ui;
using Ui = GalnoNo.Common.Ui;
using Mail = GalnoNo.Common.Mail;
using Net = GalnoNo.Common.Net;
using Licensing = GalnoNo.Common.Licensing;

namespace GalnoNo.Packager
{
    /// <summary>
    /// One window of three tabs: new employee, issued access, settings.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The one settings object every handler writes into and SaveSettings persists; the
        /// reference never changes, only its contents do.
        /// </summary>
        readonly PackagerSettings _s;
        /// <summary>
        /// Not readonly because ChangeMaster replaces it; every SaveSettings after that writes with
        /// the new value.
        /// </summary>
        string _master;
        /// <summary>
        /// Tab positions are compared with EmployeeTab, IssuedTab and SettingsTab, so the order of
        /// the Add calls in the constructor must stay in step with those constants.
        /// </summary>
        readonly Pages _tabs = new Pages();

        /// <summary>
        /// These controls are created by the Build…Tab methods and stay null until those run;
        /// SaveSettings reads most of them, so it must not be called before the tabs exist.
        /// </summary>
        TextBox _label, _vpnUser, _vpnPass, _logMail;
        CheckBox _full, _multi, _clip, _drives, _printers, _observe;
        Segmented _vpnProto;
        TextBox _vpnServer, _psk, _vpnSources;
        TextBox _smtpHost, _smtpPort, _smtpUser, _smtpPass, _smtpFrom;
        CheckBox _smtpSsl;
        Segmented _empLang, _empTheme;
        ListView _issued;
        /// <summary>
        /// Assigned afresh each time the license window is built and disposed with that window;
        /// ShowLicense checks _licList before touching any of them.
        /// </summary>
        Label _licOwner, _licSeats, _licNote;
        TextBox _licKey;
        ListView _licList;

        /// <summary>
        /// The order matters: the tabs are built before license migration and MoveLegacyNotes,
        /// because MoveLegacyNotes calls SaveSettings, which reads every Settings-tab control.
        /// </summary>
        public MainForm(PackagerSettings settings, string masterPassword)
        {
            _s = settings;
            _master = masterPassword;

            Brand.Apply(this);
            Text = "GalnoNo Packager";
            StartPosition = FormStartPosition.CenterScreen;
            // The tab with all the fields is the longest one; the window
            // opens at a size that shows it without scrolling.
            ClientSize = new Size(640, 640);
            MinimumSize = new Size(560, 560);

            // Added in the order 0, 1, 2 that the tab constants name.
            _tabs.Add(L.T("Новый сотрудник", "New employee"), BuildEmployeeTab());
            _tabs.Add(L.T("Выданные доступы", "Issued access"), BuildIssuedTab());
            _tabs.Add(L.T("Настройки", "Settings"), BuildSettingsTab());

            LicenseManager.EnsureMigrated(_s);
            // Needs the settings controls in place, since it saves through SaveSettings.
            MoveLegacyNotes();

            var create = Brand.PrimaryButton(L.T("Создать", "Create"));
            create.Click += (s, e) => CreateFiles();

            // The About and License links join the same button panel as Create, so they stay
            // visible on every tab while Create itself is hidden off the employee tab.
            var buttons = Ui.Ui.Buttons(create);
            var about = Brand.Link(L.T("О программе", "About"), () =>
            {
                using (var f = new AboutForm("GalnoNo Packager", AboutForm.LicenseLine(LicenseOwner))) f.ShowDialog(this);
            });
            about.Margin = new Padding(3, 12, 14, 3);
            var licenseLink = Brand.Link(L.T("Лицензия", "License"), ShowLicenseWindow);
            licenseLink.Margin = new Padding(3, 12, 14, 3);
            buttons.Controls.Add(about);
            buttons.Controls.Add(licenseLink);

            // On every tab switch Create shows only on the employee tab, the issued list is
            // reloaded when that tab is opened, and the fields are saved without validation, so a
            // half-filled setting is kept without a warning.
            _tabs.SelectedIndexChanged += (s, e) =>
            {
                create.Visible = _tabs.SelectedIndex == EmployeeTab;
                if (_tabs.SelectedIndex == IssuedTab) ReloadIssued();
                SaveSettings(false);
            };
            Controls.Add(_tabs);
            Controls.Add(buttons);
            Controls.Add(Brand.Header(L.T("упаковщик доступов", "access packager")));
            // With no accept button, Enter in a text field does not press Create.
            AcceptButton = null;

            // A fresh install opens on the page that has to be filled in.
            if (string.IsNullOrWhiteSpace(_s.VpnServer)) Shown += (s, e) => _tabs.SelectedIndex = SettingsTab;
            // Runs after the window is on screen, so any warning from the offline-seat sync has a
            // visible owner.
            Shown += (s, e) => SyncPendingOnStart();
            // Closing saves without validation; a failed save is not reported here.
            FormClosing += (s, e) => SaveSettings(false);
        }

        // The license lives in its own window rather than in a tab.
        void ShowLicenseWindow()
        {
            using (var f = new Form())
            {
                Brand.Apply(f);
                f.Text = L.T("Лицензия", "License") + " — GalnoNo Packager";
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(660, 640);
                f.MinimumSize = new Size(520, 420);
                var close = Brand.PrimaryButton(L.T("Закрыть", "Close"));
                // Accept and cancel both point at the same OK button, so Enter and Esc close the
                // window alike.
                close.DialogResult = DialogResult.OK;
                f.AcceptButton = close;
                f.CancelButton = close;
                f.Controls.Add(BuildLicenseTab());
                f.Controls.Add(Ui.Ui.Buttons(close));
                f.Shown += (s, e) => ShowLicense();
                f.ShowDialog(this);
            }
        }

        // The title is not shown; the content goes on a card page.
        static Control Page(string title, Control content) => Ui.Ui.CardPage(content);

        // ---------------------------------------------------------- employee

        Control BuildEmployeeTab()
        {
            // Each Row call adds a label and a control as a new grid row and returns what it was
            // given; Wide adds a control across the full width.
            var g = Ui.Ui.Grid();
            g.Wide(Ui.Ui.Section(L.T("Сотрудник", "Employee")));
            _label = g.Row(L.T("Имя / метка", "Name / label"), Ui.Ui.Text());
            g.Wide(Ui.Ui.Hint(L.T("Используется в именах файлов и в письмах, например «Иванов И.И.».",
                                   "Used in file names and e-mails, e.g. “John Smith”.")));

            g.Wide(Ui.Ui.Section("VPN"));
            _vpnUser = g.Row(L.T("Логин VPN", "VPN login"), Ui.Ui.Text());
            // The out parameter receives the text box itself; the returned control, which the grid
            // holds, is not kept here.
            g.Row(L.T("Пароль VPN", "VPN password"), Ui.Ui.PasswordBox(out _vpnPass));
            g.Wide(Ui.Ui.Hint(L.T("Отдельная VPN-учётка этого сотрудника. Остальное — адрес рабочего ПК, " +
                                  "логин и пароль Windows — мастер установки определит и спросит сам на рабочем ПК.",
                                  "This employee's own VPN account. Everything else — the work PC address, " +
                                  "Windows login and password — the setup wizard detects and asks for on the work PC.")));

            // RDP options the employee's client will apply to the connection.
            var flags = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Full screen and clipboard start on, and the other three start off; ClearEmployee
            // leaves these as they are, so the next package repeats the last choice.
            _full = Check(L.T("Полный экран", "Full screen"), true);
            _multi = Check(L.T("Все мониторы", "All monitors"), false);
            _clip = Check(L.T("Буфер обмена", "Clipboard"), true);
            _drives = Check(L.T("Локальные диски", "Local drives"), false);
            _printers = Check(L.T("Принтеры", "Printers"), false);
            flags.Controls.AddRange(new Control[] { _full, _multi, _clip, _drives, _printers });
            g.Row(L.T("Опции RDP", "RDP options"), flags);

            g.Wide(Ui.Ui.Section(L.T("Журнал подключений", "Connection log")));
            // An empty field means the package gets no mail settings at all (see CreateFiles), and
            // ValidateInput then skips every SMTP check.
            _logMail = g.Row(L.T("Адрес для журнала", "Log e-mail"), Ui.Ui.Text());
            g.Wide(Ui.Ui.Hint(L.T("Сюда придут письмо с адресом рабочего ПК после установки (для ACL на шлюзе) " +
                                  "и письма о подключениях. Оставьте пустым, чтобы не отправлять.",
                                  "The work PC address after setup (for the gateway ACL) and connection events will " +
                                  "be e-mailed here. Leave empty to send nothing.")));

            g.Wide(Ui.Ui.Section(L.T("Проверка устройства", "Device check")));
            _observe = g.Wide(new ToggleSwitch
            {
                Text = L.T("Режим наблюдения — только журнал и письмо, без разрыва сеанса",
                           "Observation mode — log and e-mail only, do not drop the session"),
                AutoSize = true
            });
            g.Wide(Ui.Ui.Hint(L.T("Обычно выключен: при подключении с чужого устройства сервер рвёт сеанс, " +
                                  "запрещает доступ из VPN и поднимает тревогу. Включите на время первой проверки, " +
                                  "если сомневаетесь, что всё настроено.",
                                  "Normally off: on a connection from a foreign device the server drops the session, " +
                                  "denies VPN access and raises an alarm. Turn it on for the first trial if you " +
                                  "are not sure everything is set up.")));

            return Page(L.T("Новый сотрудник", "New employee"), g);
        }

        /// <summary>
        /// Shared factory for the RDP option boxes: a right margin of 14 spaces them out in the
        /// flow panel.
        /// </summary>
        static CheckBox Check(string text, bool value)
        {
            return new ModernCheck { Text = text, Checked = value, Margin = new Padding(3, 3, 14, 3) };
        }

        // After a package is made, the next employee should not have to
        // select each field's old text and delete it. Back on the page, the
        // name field is the one where typing starts.
        void ClearEmployee()
        {
            // Only the per-employee identity and the observation switch are reset; RDP options and
            // the log address carry over to the next employee.
            _label.Text = _vpnUser.Text = _vpnPass.Text = "";
            _observe.Checked = false;
            // A change of tab raises SelectedIndexChanged, which saves the settings once more.
            _tabs.SelectedIndex = EmployeeTab;
            _label.Focus();
        }

        // ---------------------------------------------------------- settings

        Control BuildSettingsTab()
        {
            var g = Ui.Ui.Grid();
            g.Wide(Ui.Ui.Section(L.T("VPN-шлюз", "VPN gateway")));
            // Starts at the saved protocol; the value list and caption list are matched by
            // position.
            _vpnProto = g.Row(L.T("Протокол", "Protocol"), new Segmented(
                _s.VpnProtocol,
                new[] { VpnProtocol.L2tp, VpnProtocol.Ikev2, VpnProtocol.Sstp },
                new[] { "L2TP/IPsec", "IKEv2", "SSTP" }));
            _vpnProto.Anchor = AnchorStyles.Left;
            _vpnServer = g.Row(L.T("Адрес шлюза", "Gateway address"), Ui.Ui.Text(_s.VpnServer));
            var pskBox = g.Row(L.T("Общий ключ (PSK)", "Pre-shared key"), Ui.Ui.PasswordBox(out _psk, _s.Psk));
            // Picks column 0 of the last grid row, that is the caption cell of the PSK row just
            // added, so it can be hidden with the box; the null check covers a row with no caption
            // control.
            var pskLabel = g.GetControlFromPosition(0, g.RowCount - 1);
            // Empty here; protoChanged writes its text.
            var protoHint = g.Wide(Ui.Ui.Hint(""));
            // Traced: choosing IKEv2 hides the PSK row, and the hint becomes the IKEv2 sentence
            // followed by the login-and-certificate sentence. Choosing L2TP shows the PSK row and
            // only the compatibility sentence. SSTP takes the port 443 sentence plus the same
            // login sentence.
            Action protoChanged = () =>
            {
                var l2tp = _vpnProto.Value == VpnProtocol.L2tp;
                // PSK only means anything for L2TP.
                pskBox.Visible = l2tp;
                if (pskLabel != null) pskLabel.Visible = l2tp;

                protoHint.Text = l2tp
                    ? L.T("L2TP/IPsec с общим ключом — самый совместимый вариант.",
                          "L2TP/IPsec with a pre-shared key is the most compatible option.")
                    : (_vpnProto.Value == VpnProtocol.Ikev2
                        ? L.T("IKEv2 — быстрый, сам переподключается при обрывах. ",
                              "IKEv2 is fast and reconnects by itself after drops. ")
                        : L.T("SSTP идёт через порт 443, как сайт, — проходит почти через любые сети. ",
                              "SSTP runs over port 443 like a website and passes through almost any network. ")) +
                      L.T("Вход по логину и паролю VPN. Адрес шлюза — имя (vpn.company.ru), совпадающее с именем в сертификате шлюза; сертификат — от публичного центра (например, Let's Encrypt), иначе Windows не подключится.",
                          "Sign-in with the VPN login and password. The gateway address must be a name (vpn.company.com) matching the gateway certificate; the certificate must come from a public authority (e.g. Let's Encrypt), otherwise Windows will not connect.");
            };
            _vpnProto.ValueChanged += (s, e) => protoChanged();
            // Run once at build time, so the PSK row and the hint match the saved protocol before
            // any change.
            protoChanged();

            // Where VPN connections arrive from: RDP is opened to these
            // addresses only. Point it at the gateway's internal IP if it
            // translates client addresses.
            _vpnSources = g.Row(L.T("Откуда приходят\nVPN-подключения", "VPN connections\ncome from"), Ui.Ui.Text(_s.VpnSources));
            g.Wide(Ui.Ui.Hint(L.T(
                "Подсеть пула адресов VPN, например 10.10.0.0/24. Если шлюз подменяет адреса клиентов своим (NAT) — " +
                "внутренний IP шлюза, например 192.168.10.1. Можно несколько через запятую. " +
                "Из этих адресов RDP открыт только когда доступ включён на рабочем ПК.",
                "The VPN address pool, e.g. 10.10.0.0/24. If the gateway replaces client addresses with its own (NAT), " +
                "the gateway's internal IP, e.g. 192.168.10.1. Several values can be separated by commas. " +
                "RDP from these addresses is open only while access is enabled on the work PC.")));

            g.Wide(Ui.Ui.Section(L.T("Почта для журнала (SMTP)", "Log e-mail (SMTP)")));
            _smtpHost = g.Row(L.T("Сервер", "Server"), Ui.Ui.Text(_s.Smtp.SmtpHost));
            // A stored port of zero or below is shown as 587, the same fallback SaveSettings
            // applies.
            _smtpPort = g.Row(L.T("Порт", "Port"), Ui.Ui.Text(_s.Smtp.SmtpPort > 0 ? _s.Smtp.SmtpPort.ToString() : "587"));
            // STARTTLS only; port 465 (implicit TLS) is not supported.
            _smtpSsl = g.Row("", new ToggleSwitch
            {
                Text = L.T("Шифрование (STARTTLS)", "Encryption (STARTTLS)"),
                Checked = _s.Smtp.Ssl
            });
            _smtpUser = g.Row(L.T("Логин", "Login"), Ui.Ui.Text(_s.Smtp.SmtpUser));
            g.Row(L.T("Пароль", "Password"), Ui.Ui.PasswordBox(out _smtpPass, _s.Smtp.SmtpPassword));
            _smtpFrom = g.Row(L.T("Имя отправителя", "Sender name"), Ui.Ui.Text(_s.Smtp.From));
            g.Wide(Ui.Ui.Hint(L.T(
                "Подходит корпоративный сервер или обычный ящик (Яндекс, Mail.ru, Gmail — с паролем приложения, " +
                "не с обычным паролем от ящика), порт 587 с шифрованием. Порт 465 не поддерживается. " +
                "Имя отправителя — как письма будут подписаны, например «Admin GalnoNo»; адрес берётся из логина.",
                "A corporate server or a regular mailbox (Gmail, Outlook, Yandex — with an app password, not the " +
                "regular mailbox password) on port 587 with encryption works. Port 465 is not supported. Sender name " +
                "is how the e-mails are signed, e.g. “Admin GalnoNo”; the address is taken from the login.")));

            // Only ever turns encryption on, when Mailer.NeedsTls says the host requires it;
            // leaving the field never turns it off.
            _smtpHost.Leave += (s, e) =>
            {
                if (Mail.Mailer.NeedsTls(_smtpHost.Text) && !_smtpSsl.Checked) _smtpSsl.Checked = true;
            };

            // 465 is implicit TLS, which is not supported. Every major
            // provider serves 587 with STARTTLS, so correct the pair and
            // say why, rather than leaving the value to fail with an error.
            _smtpPort.Leave += (s, e) =>
            {
                // Trimmed first, so " 465 " is caught too: the port becomes 587 and encryption is
                // switched on. Any other value, including blank, is left alone.
                if (_smtpPort.Text.Trim() != "465") return;
                _smtpPort.Text = "587";
                _smtpSsl.Checked = true;
                Ui.Ui.Info(this, L.T(
                    "Порт 465 не поддерживается — поставлен порт 587 с шифрованием (STARTTLS). Его поддерживают все крупные почтовые сервисы.",
                    "Port 465 is not supported — switched to port 587 with encryption (STARTTLS). All major mail services support it."));
            };

            // Turning encryption off puts the account password on the wire in
            // clear text, which every provider with real security refuses.
            _smtpSsl.CheckedChanged += (s, e) =>
            {
                // Warns only when the switch goes off while it has focus, which in practice means
                // the user clicked it; changes made by the host or port handlers set it on and so
                // return early. The warning does not undo the change.
                if (_smtpSsl.Checked || !_smtpSsl.Focused) return;
                Ui.Ui.Warn(this, L.T(
                    "Без шифрования пароль от почты уйдёт открытым текстом, и большинство почтовых серверов его не примут. Выключайте, только если ваш корпоративный сервер работает без шифрования внутри сети.",
                    "Without encryption the mail password is sent in clear text, and most mail servers will reject it. Turn it off only if your corporate server works without encryption inside the network."));
            };
            var test = Brand.Button(L.T("Отправить тестовое письмо", "Send test e-mail"));
            test.Click += (s, e) => SendTest();
            var testRow = g.Row("", test);
            testRow.Anchor = AnchorStyles.Left;

            g.Wide(Ui.Ui.Section(L.T("Упаковщик", "Packager")));
            // The packager's own look is kept through UiPrefs, apart from the settings saved with
            // the master password.
            var myTheme = g.Row(L.T("Тема", "Theme"), new Segmented(UiPrefs.Theme,
                new[] { UiPrefs.Auto, "light", "dark" },
                new[] { L.T("Как в Windows", "As in Windows"), L.T("Светлая", "Light"), L.T("Тёмная", "Dark") }));
            var myLang = g.Row(L.T("Язык", "Language"), new Segmented(UiPrefs.Lang,
                new[] { UiPrefs.Auto, "ru", "en" },
                new[] { L.T("Как в Windows", "As in Windows"), "Русский", "English" }));
            myTheme.Anchor = myLang.Anchor = AnchorStyles.Left;

            // Same look as in the programs, but a setting of their own.
            myTheme.ValueChanged += (s, e) => UiPrefs.Save(UiPrefs.Lang, myTheme.Value);

            myLang.ValueChanged += (s, e) =>
            {
                // No restart is offered when UiPrefs.Save reports failure. On Yes the fields are
                // saved first, then the application restarts.
                if (!UiPrefs.Save(myLang.Value, UiPrefs.Theme)) return;
                // Don't pull the rug: the text changes once the packager reopens.
                if (Ui.Ui.Ask(this, L.T("Язык сменится после перезапуска упаковщика. Перезапустить сейчас?",
                                        "The language changes after the packager restarts. Restart now?")))
                {
                    SaveSettings(false);
                    Application.Restart();
                }
            };

            // The theme and language the employee's programs start with. The
            // packager's own look is in the group above.
            g.Wide(Ui.Ui.Section(L.T("Программы для сотрудников", "Employee programs")));
            // Stored in _s; CreateFiles turns the Auto value into null in the package.
            _empTheme = g.Row(L.T("Тема", "Theme"), new Segmented(_s.EmployeeTheme,
                new[] { UiPrefs.Auto, "light", "dark" },
                new[] { L.T("Как в Windows", "As in Windows"), L.T("Светлая", "Light"), L.T("Тёмная", "Dark") }));
            _empLang = g.Row(L.T("Язык", "Language"), new Segmented(_s.EmployeeLang,
                new[] { UiPrefs.Auto, "ru", "en" },
                new[] { L.T("Как в Windows", "As in Windows"), "Русский", "English" }));
            _empTheme.Anchor = _empLang.Anchor = AnchorStyles.Left;
            g.Wide(Ui.Ui.Hint(L.T("С какими темой и языком сервер и клиент запустятся у сотрудника. Сотрудник может поменять это у себя в «Настройках».",
                                  "The theme and language the server and client start with for the employee. The employee can change it in their Settings.")));

            g.Wide(Ui.Ui.Section(L.T("Файлы", "Files")));
            g.Wide(Ui.Ui.Hint(L.T(
                "Рядом с упаковщиком должен лежать GalnoNo.pak — из него собираются программы для сотрудников. " +
                "Результат сохраняется в папку Users рядом с упаковщиком: ",
                "GalnoNo.pak must be next to the packager — employee programs are built from it. Results are " +
                "saved to the Users folder next to the packager: ") + PackagerSettings.UsersDir));

            g.Wide(Ui.Ui.Section(L.T("Мастер-пароль", "Master password")));
            var changeMaster = Brand.Button(L.T("Сменить мастер-пароль…", "Change master password…"));
            changeMaster.Click += (s, e) => ChangeMaster();
            var changeRow = g.Row("", changeMaster);
            changeRow.Anchor = AnchorStyles.Left;

            var save = Brand.Button(L.T("Сохранить настройки", "Save settings"));
            // Validating save: errors are shown by SaveSettings itself, and the confirmation
            // appears only when it returns true.
            save.Click += (s, e) => { if (SaveSettings(true)) Ui.Ui.Info(this, L.T("Настройки сохранены.", "Settings saved.")); };
            var saveRow = g.Row("", save);
            saveRow.Anchor = AnchorStyles.Left;

            return Page(L.T("Настройки", "Settings"), g);
        }

        /// <summary>
        /// Three prompts in turn: a null from Prompt means the user cancelled, and the method stops
        /// with nothing changed.
        /// </summary>
        void ChangeMaster()
        {
            var cur = Ui.Ui.Prompt(this, L.T("Мастер-пароль", "Master password"), L.T("Текущий мастер-пароль:", "Current master password:"), "", secret: true);
            if (cur == null) return;
            // Checked against the password held in memory, not against the stored settings.
            if (cur != _master) { Ui.Ui.Warn(this, L.T("Неверный пароль.", "Wrong password.")); return; }

            var next = Ui.Ui.Prompt(this, L.T("Мастер-пароль", "Master password"), L.F("Новый мастер-пароль (не короче {0} символов):", "New master password (at least {0} characters):", LoginForm.MinLength), "", secret: true);
            if (next == null) return;
            // The minimum is the same LoginForm.MinLength that the prompt text shows.
            if (next.Length < LoginForm.MinLength) { Ui.Ui.Warn(this, L.T("Слишком короткий пароль.", "The password is too short.")); return; }
            var repeat = Ui.Ui.Prompt(this, L.T("Мастер-пароль", "Master password"), L.T("Повторите новый пароль:", "Repeat the new password:"), "", secret: true);
            // A cancelled repeat prompt returns null, which differs from the new password, so it
            // ends with the mismatch warning.
            if (repeat != next) { Ui.Ui.Warn(this, L.T("Пароли не совпадают.", "The passwords do not match.")); return; }

            // The new password is set before the save, so the save below writes everything with
            // it.
            _master = next;
            // Saving writes everything under the new password.
            if (SaveSettings(true)) Ui.Ui.Info(this, L.T("Мастер-пароль изменён.", "The master password has been changed."));
        }

        // ------------------------------------------------------------- issued

        Control BuildIssuedTab()
        {
            // Each row's Tag holds its IssuedEntry (set in ReloadIssued), which the note, code and
            // delete actions read back.
            _issued = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            _issued.Columns.Add(L.T("Дата", "Date"), 120);
            _issued.Columns.Add(L.T("Сотрудник", "Employee"), 140);
            // This third column is the one ColCode points at; adding a column before it would need
            // ColCode changed.
            _issued.Columns.Add(new ColumnHeader { Text = L.T("Код", "Code"), Width = 46, Tag = "icon", TextAlign = HorizontalAlignment.Center });
            _issued.Columns.Add(L.T("Рабочий ПК", "Work PC"), 110);
            _issued.Columns.Add(L.T("Логин VPN", "VPN login"), 110);
            _issued.Columns.Add(L.T("Почта журнала", "Log e-mail"), 140);
            _issued.Columns.Add(L.T("Заметка", "Note"), 160);
            // Clicking the code cell shows the install code.
            _issued.MouseClick += (s, e) =>
            {
                // IndexOf on the row's subitems gives the clicked column, so only a click in the
                // code cell of an actual row opens ShowCode.
                var hit = _issued.HitTest(e.Location);
                if (hit.Item != null && hit.SubItem != null
                    && hit.Item.SubItems.IndexOf(hit.SubItem) == ColCode)
                    ShowCode((IssuedEntry)hit.Item.Tag);
            };
            // Double-clicking anywhere on a row edits that employee's note, the same as the Note
            // button.
            _issued.DoubleClick += (s, e) => EditNote();

            // A note about who is away or has left: it belongs to the employee
            // and disappears with their entry, like the rest of the record.
            var note = Brand.Button(L.T("Заметка…", "Note…"));
            note.Click += (s, e) => EditNote();
            var delete = Brand.Button(L.T("Удалить запись", "Delete entry"));
            delete.Click += (s, e) =>
            {
                // Nothing selected means nothing happens; with MultiSelect left on, only the first
                // selected row is deleted.
                if (_issued.SelectedItems.Count == 0) return;
                var entry = (IssuedEntry)_issued.SelectedItems[0].Tag;
                // The confirmation states that the VPN account itself stays active on the gateway.
                if (!Ui.Ui.Ask(this, L.F("Удалить запись «{0}» из журнала выдачи?\nДоступ при этом не отключается — отключите VPN-учётку на шлюзе.",
                                         "Delete “{0}” from the issue log?\nThis does not revoke access — disable the VPN account on the gateway.", entry.Label))) return;
                DeleteEntry(entry);
            };

            var hint = Ui.Ui.Hint(L.T(
                "Здесь видно, кому что выдано и какую VPN-учётку отключать на шлюзе при увольнении. Секреты не хранятся; заметки — под мастер-паролем.",
                "Shows who was given access and which VPN account to disable on the gateway. No secrets are stored; notes are kept under the master password.")); hint.Dock = DockStyle.Top; hint.Margin = new Padding(3, 0, 3, 8);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            buttons.Controls.Add(note);
            buttons.Controls.Add(delete);

            var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 12) };
            var card = Ui.Ui.FillCard(hint, _issued);
            wrap.Controls.Add(card);
            wrap.Controls.Add(buttons);
            return wrap;
        }

        // One entry at a time, after confirmation. A seat is freed with the
        // employee, but only when the entry was the last one for that
        // employee: their other entries still have the code, so releasing
        // the seat there would silently invalidate code that was handed out.
        void DeleteEntry(IssuedEntry entry)
        {
            // Counts journal entries whose normalised label key equals this one, this entry
            // included. One entry gives a count of 1, so holder is true; two entries for the same
            // employee give 2, so holder is false and neither the seat nor the shared note is
            // released.
            var holder = IssuedLog.Load().FindAll(e =>
                IssuedEntry.Key(e.Label) == IssuedEntry.Key(entry.Label)).Count <= 1;
            // Release is attempted only when this is the employee's last entry and the license
            // records a seat under their label.
            if (holder && LicenseManager.HoldsSeat(_s, entry.Label))
            {
                LicenseVerdict v;
                Cursor = Cursors.WaitCursor;
                try { v = LicenseManager.Release(_s, entry.Label); }
                finally { Cursor = Cursors.Default; }
                // Saved before the verdict is read, so whatever Release recorded in the settings
                // is kept even if the user then cancels below.
                SaveSettings(false);
                // A refused release leaves the choice to the user: No keeps the entry and the
                // seat; Yes deletes the entry while the seat stays counted.
                if (!v.Allowed && !Ui.Ui.Ask(this, v.Message + L.T("\n\nУдалить запись, оставив место занятым?", "\n\nDelete the entry and keep the seat taken?")))
                    return;
            }

            // If the journal cannot be changed, the error is shown and the code and note are left
            // as they were.
            try { IssuedLog.Remove(entry); }
            catch (Exception ex) { Ui.Ui.Error(this, ex.Message); return; }

            // The install code belongs to this one entry; the note is keyed by employee, so it
            // goes only with the last entry.
            if (_s.Codes.Remove(CodeKey(entry))) SaveSettings(false);
            if (holder && _s.Notes.Remove(IssuedEntry.Key(entry.Label))) SaveSettings(false);
            ReloadIssued();
        }

        // ------------------------------------------------------------ license

        Control BuildLicenseTab()
        {
            var g = Ui.Ui.Grid();
            g.Wide(Ui.Ui.Section(L.T("Лицензия", "License")));
            // Filled by ShowLicense; the bold font makes the seat count stand out.
            _licSeats = g.Row(L.T("Соединения", "Connections"), new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f) });
            _licOwner = g.Row(L.T("Владелец", "Licensed to"), new Label { AutoSize = true });
            _licNote = g.Wide(Ui.Ui.Hint(""));

            g.Wide(Ui.Ui.Section(L.T("Ключи", "Keys")));
            // Single selection, because RemoveKey acts on one key at a time.
            _licList = new ListView
            {
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                Height = 130, Anchor = AnchorStyles.Left | AnchorStyles.Right,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _licList.Columns.Add(L.T("Владелец", "Owner"), 170);
            _licList.Columns.Add(L.T("Мест", "Seats"), 70);
            _licList.Columns.Add(L.T("Занято", "Used"), 70);
            _licList.Columns.Add(L.T("Выдавать до", "Issue until"), 110);
            _licList.Columns.Add(L.T("Номер", "Number"), 90);
            g.Wide(_licList);

            var remove = Brand.Button(L.T("Убрать ключ", "Remove key"));
            remove.Click += (s, e) => RemoveKey();
            var check = Brand.Button(L.T("Проверить на сервере", "Check on the server"));
            check.Click += (s, e) => CheckLicense();
            var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            buttons.Controls.AddRange(new Control[] { check, remove });
            g.Wide(buttons);

            g.Wide(Ui.Ui.Section(L.T("Добавить ключ", "Add a key")));
            _licKey = g.Wide(new TextBox
            {
                Multiline = true, Height = 56, Width = 560, ScrollBars = ScrollBars.Vertical,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            });
            var activate = Brand.PrimaryButton(L.T("Активировать ключ", "Activate key"));
            activate.Click += (s, e) => ActivateKey();
            g.Wide(activate);
            // The three figures come from LicenseConfig, so the hint follows any change to the
            // free, offline and release allowances.
            g.Wide(Ui.Ui.Hint(L.F("Бесплатно — {0} соединения, без интернета. Больше — по ключам: ключи складываются, у каждого свои места и свой срок; докупленный ключ просто добавляется к имеющимся. Места считает сервер активации на galririo.ru (уходят только ключ и обезличенный номер места, имена сотрудников не передаются). Без связи можно выдать ещё {1}, они засчитаются при следующей связи. Повторная выдача тому же сотруднику место не расходует. Освободить место (удалить сотрудника) можно раз в {2} дней. Когда срок ключа выходит, выданные по нему соединения продолжают работать, а новые выдаются по действующим ключам.",
                                  "Free — {0} connections, no internet needed. More — with keys: keys add up, each with its own seats and term; a key bought later is simply added to the existing ones. Seats are counted by the activation server at galririo.ru (only the key and an anonymous seat number are sent, never employee names). Without a connection {1} more can be issued; they are counted next time. Re-issuing to the same employee does not use a seat. A seat can be freed (by deleting the employee) once every {2} days. When a key expires, connections issued with it keep working, and new ones are issued from the valid keys.",
                                  Licensing.LicenseConfig.FreeSeats, Licensing.LicenseConfig.GraceSeats, Licensing.LicenseConfig.ReleaseDays)));
            g.Wide(Brand.Link(L.T("Купить или докупить лицензию — galririo.ru", "Buy a license or more seats — galririo.ru"), () => Brand.OpenUrl("https://galririo.ru")));

            return Page(L.T("Лицензия", "License"), g);
        }

        /// <summary>
        /// Read anew on each use, so the About window and new packages show the owner of the
        /// current keys.
        /// </summary>
        string LicenseOwner => LicenseManager.Owner(_s);

        void ShowLicense()
        {
            // The license window may be closed or never opened; then there is nothing to fill.
            if (_licList == null || _licList.IsDisposed) return;
            var lic = _s.License;

            var keys = LicenseManager.Keys(_s);
            var total = LicenseManager.Total(_s);

            // Unlicensed: the free allowance is shown. The owner line still names the last key's
            // owner when keys exist but none grant a license, and a dash when there are no keys.
            if (!LicenseManager.Licensed(_s))
            {
                // The free allowance, the same figure as the first one in the hint under the key
                // field.
                _licSeats.Text = L.F("занято {0} из {1} (бесплатная версия)", "{0} of {1} used (free version)", LicenseManager.Used(_s), Licensing.LicenseConfig.FreeSeats);
                _licOwner.Text = keys.Count > 0 ? keys[keys.Count - 1].Data.Owner : "—";
            }
            else
            {
                // Licensed: only seats in valid keys are counted, and a negative total stands for
                // no limit, so it is shown without the "of" figure.
                var used = LicenseManager.UsedInValid(_s);
                _licSeats.Text = total < 0 ? L.F("занято {0} (без ограничений)", "{0} used (unlimited)", used) : L.F("занято {0} из {1}", "{0} of {1} used", used, total);
                _licOwner.Text = LicenseManager.Owner(_s);
            }

            _licList.BeginUpdate();
            _licList.Items.Clear();
            foreach (var k in keys)
            {
                // The key Id rides in the Tag for RemoveKey.
                var item = new ListViewItem(k.Data.Owner) { Tag = k.Data.Id };
                item.SubItems.Add(k.Data.SeatsText);
                // Both counts appear only once the server has reported (UsedServer not negative)
                // and its figure differs from the local one. For example Used 5 with UsedHere 3
                // shows "5 (here 3)"; otherwise Used alone.
                item.SubItems.Add(k.UsedServer >= 0 && k.UsedServer != k.UsedHere
                    ? L.F("{0} (здесь {1})", "{0} (here {1})", k.Used, k.UsedHere)
                    : k.Used.ToString());
                item.SubItems.Add(k.Data.Expired ? k.Data.UntilText + L.T(" — истёк", " — expired") : k.Data.UntilText);
                // The first eight characters of the Id serve as the short key number.
                item.SubItems.Add(k.Data.Id.Substring(0, 8));
                _licList.Items.Add(item);
            }
            _licList.EndUpdate();

            var lines = new List<string>();
            if (keys.Count == 0) lines.Add(L.T("Ключей нет — работает бесплатная версия.", "No keys — the free version is active."));
            // Labels issued offline and not yet confirmed are listed by name.
            if (lic.Pending.Count > 0)
                lines.Add(L.F("Выдано без связи, ещё не засчитано: {0}.", "Issued without a connection, not yet counted: {0}.", string.Join(", ", lic.Pending)));
            // CheckedUtc is stored in round-trip form; an empty or unreadable value simply drops
            // this line.
            if (DateTime.TryParse(lic.CheckedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var checkedAt))
                lines.Add(L.T("Последняя проверка на сервере: ", "Last server check: ") + checkedAt.ToLocalTime().ToString("g"));
            if (!Licensing.LicenseKey.Configured)
                lines.Add(L.T("В этой сборке приём ключей ещё не настроен.", "Key activation is not configured in this build yet."));
            _licNote.Text = string.Join("\n", lines);
        }

        /// <summary>
        /// An empty field is refused before any call to LicenseManager.
        /// </summary>
        void ActivateKey()
        {
            if (string.IsNullOrWhiteSpace(_licKey.Text))
            {
                Ui.Ui.Warn(this, L.T("Вставьте ключ в поле.", "Paste the key into the field.")); return;
            }
            LicenseVerdict v;
            Cursor = Cursors.WaitCursor;
            // Activation may take a while, so the wait cursor is shown, and the finally block
            // restores it even if Activate throws.
            try { v = LicenseManager.Activate(_s, _licKey.Text); }
            finally { Cursor = Cursors.Default; }
            // On refusal the pasted key stays in the field so it can be corrected.
            if (!v.Allowed)
            {
                Ui.Ui.Warn(this, v.Message);
                return;
            }
            SaveSettings(false);
            _licKey.Text = "";
            // Must come before the message below, which quotes the refreshed seat line from
            // _licSeats.
            ShowLicense();
            Ui.Ui.Info(this, L.T("Ключ добавлен. ", "The key has been added. ") + _licSeats.Text + (v.Message != null ? "\n\n" + v.Message : ""));
        }

        void RemoveKey()
        {
            if (_licList.SelectedItems.Count == 0)
            {
                Ui.Ui.Info(this, L.T("Выберите ключ в списке.", "Select a key in the list.")); return;
            }
            // The Tag holds the key Id that ShowLicense put there.
            var id = (string)_licList.SelectedItems[0].Tag;
            if (!Ui.Ui.Ask(this, L.T("Убрать этот ключ из упаковщика? Выданные по нему соединения продолжат работать; новые будут выдаваться по остальным ключам.",
                              "Remove this key from the packager? Connections issued with it keep working; new ones will use the other keys."))) return;
            LicenseManager.Remove(_s, id);
            SaveSettings(false);
            ShowLicense();
        }

        void CheckLicense()
        {
            // With no keys there is nothing to ask the server; the view is only refreshed.
            if (LicenseManager.Keys(_s).Count == 0)
            {
                ShowLicense();
                return;
            }
            string msg;
            Cursor = Cursors.WaitCursor;
            // Check returns null when all is well; a thrown exception becomes the no-connection
            // message instead of leaving the method.
            try { msg = LicenseManager.Check(_s); }
            catch (Exception e) { msg = L.T("Нет связи с сервером лицензий: ", "No connection to the license server: ") + e.Message; }
            finally { Cursor = Cursors.Default; }
            // Saved and redrawn whether the check succeeded or not, so any state Check recorded is
            // kept.
            SaveSettings(false);
            ShowLicense();
            Ui.Ui.Info(this, msg ?? L.T("Лицензии в порядке.", "The licenses are OK."));
        }

        // A seat issued offline gets counted here, before the packager asks
        // the server whether there is still room for the next one.
        void SyncPendingOnStart()
        {
            // Skipped when nothing is pending or no key grants a license.
            if (_s.License == null || _s.License.Pending.Count == 0 || !LicenseManager.Licensed(_s)) return;
            string msg = null;
            try { msg = LicenseManager.SyncPending(_s); }
            catch { return; }
            SaveSettings(false);
            // A non-null message from SyncPending is shown as a warning after the save.
            if (msg != null) Ui.Ui.Warn(this, msg);
        }

        void EditNote()
        {
            if (_issued.SelectedItems.Count == 0) { Ui.Ui.Info(this, L.T("Выберите сотрудника в списке.", "Select an employee in the list.")); return; }
            // The Tag of the first selected row is the entry; its label key, not the entry, owns
            // the note.
            var e = (IssuedEntry)_issued.SelectedItems[0].Tag;
            // All journal entries for the same employee share this one note.
            var key = IssuedEntry.Key(e.Label);
            string current;
            _s.Notes.TryGetValue(key, out current);

            var t = Ui.Ui.Prompt(this, L.T("Заметка", "Note"), L.F("Заметка о сотруднике «{0}» (например: в отпуске, аудитор, до 31.12):", "Note about “{0}” (e.g. on vacation, auditor, until Dec 31):", e.Label), current ?? "", false, 2);
            // Cancel keeps the old note; an all-blank answer deletes it; anything else is trimmed
            // and passed through Hardening.Clean before it is stored.
            if (t == null) return;
            if (string.IsNullOrWhiteSpace(t)) _s.Notes.Remove(key);
            else _s.Notes[key] = Hardening.Clean(t.Trim(), 300);
            // Saved immediately under the current master password.
            SaveSettings(false);
            ReloadIssued();
        }

        /// <summary>
        /// Issue time plus label, so two packages for the same employee each keep their own code.
        /// ShowCode, DeleteEntry and ReloadIssued all rebuild the key this same way.
        /// </summary>
        static string CodeKey(IssuedEntry e) { return e.DateUtc + "|" + e.Label; }

        // The code stays behind its button until asked for, like passwords,
        // so that it cannot be read off the screen from behind in passing.
        void ShowCode(IssuedEntry e)
        {
            string code;
            // No stored code means no dialog; ReloadIssued leaves the cell empty in that case, so
            // a click there finds nothing.
            if (!_s.Codes.TryGetValue(CodeKey(e), out code)) return;

            using (var f = new Form())
            {
                Brand.Apply(f);
                f.Text = L.T("Код установки", "Install code");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(440, 210);

                var hold = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
                hold.Controls.Add(new Label { Text = L.F("Код установки для «{0}»:", "Install code for “{0}”:", e.Label), AutoSize = true, MaximumSize = new Size(380, 0) });
                var box = new TextBox
                {
                    Text = code, ReadOnly = true, Width = 360, Font = new Font("Consolas", 14f),
                    TextAlign = HorizontalAlignment.Center
                };
                hold.Controls.Add(box);
                hold.Controls.Add(Ui.Ui.Hint(L.T("Передайте сотруднику голосом или в мессенджере — не вместе с архивом.",
                                                  "Give it to the employee by voice or messenger — not together with the archive.")));

                var copy = Brand.Button(L.T("Копировать", "Copy"));
                copy.Click += (s, ev) =>
                {
                    // Clipboard failures are ignored; the button text changes only when the copy
                    // succeeded.
                    try { Clipboard.SetText(code); copy.Text = L.T("Скопировано", "Copied"); }
                    catch { }
                };
                var close = Brand.PrimaryButton(L.T("Закрыть", "Close"));
                close.DialogResult = DialogResult.OK;
                f.AcceptButton = f.CancelButton = close;

                f.Controls.Add(Ui.Ui.InCard(hold));
                f.Controls.Add(Ui.Ui.Buttons(close, copy));
                // Removes any selection the read-only box starts with when shown, so the code is
                // not left highlighted.
                f.Shown += (s, ev) => { box.SelectionLength = 0; };
                f.ShowDialog(this);
            }
        }

        string NoteOf(string label)
        {
            string n;
            // An employee without a note gets an empty string, which fills the note column as
            // blank.
            return _s.Notes.TryGetValue(IssuedEntry.Key(label), out n) ? n : "";
        }

        // One-time move: notes written before they were kept encrypted lived
        // in the plain issue log; they move into the settings and are
        // stripped from the log.
        void MoveLegacyNotes()
        {
            try
            {
                // Any failure in reading, saving or stripping is swallowed, so startup goes on
                // either way.
                var notes = IssuedLog.LegacyNotes();
                if (notes.Count == 0) return;
                foreach (var n in notes)
                    if (!_s.Notes.ContainsKey(n.Key)) _s.Notes[n.Key] = n.Value;
                if (!SaveSettings(false)) return;
                // Notes are saved into the settings before they are stripped from the log. If
                // the save fails or anything throws before this call, the log keeps its notes
                // and the move runs again on the next start.
                IssuedLog.StripNotes();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilt from the journal on each call, so it reflects deletions and new notes at once.
        /// </summary>
        void ReloadIssued()
        {
            _issued.BeginUpdate();
            _issued.Items.Clear();
            foreach (var e in IssuedLog.Load())
            {
                DateTime t;
                // If parsing fails, t stays default and the raw stored string is shown instead.
                // Entries written by CreateFiles use the round-trip format and display in local
                // time.
                DateTime.TryParse(e.DateUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out t);
                var item = new ListViewItem(t == default(DateTime) ? e.DateUtc : t.ToLocalTime().ToString("g")) { Tag = e };
                item.SubItems.Add(e.Label);
                // A picture rather than the code: the code is the installer's
                // door and has no business in the window an employee can be
                // watching. Behind a button, like passwords.
                item.SubItems.Add(_s.Codes.ContainsKey(CodeKey(e)) ? "\uE890" : "");
                item.SubItems.Add(e.Host); item.SubItems.Add(e.VpnUser);
                item.SubItems.Add(e.Mail); item.SubItems.Add(NoteOf(e.Label));
                _issued.Items.Add(item);
            }
            _issued.EndUpdate();
        }

        // ------------------------------------------------------------ actions

        const int EmployeeTab = 0;
        /// <summary>
        /// These values must match the order of the Add calls in the constructor.
        /// </summary>
        const int IssuedTab = 1;
        const int SettingsTab = 2;
        /// <summary>
        /// Must match the column order in BuildIssuedTab.
        /// </summary>
        const int ColCode = 2;   // Date, Employee, Code, Work PC…

        // Copies the fields into the settings and saves them. False when
        // validation or saving fails; errors are shown only when validating.
        bool SaveSettings(bool validate)
        {
            // Reads every Settings-tab control, so it is only safe once BuildSettingsTab has run.
            _s.VpnServer = _vpnServer.Text.Trim();
            _s.VpnProtocol = VpnProtocol.Norm(_vpnProto.Value);
            _s.Psk = _psk.Text;
            _s.VpnSources = _vpnSources.Text.Trim();
            _s.Smtp.SmtpHost = _smtpHost.Text.Trim();
            // An unparsable, zero or negative port is stored as 587: "abc" parses to 0 and becomes
            // 587, while "2525" stays 2525.
            int port; int.TryParse(_smtpPort.Text.Trim(), out port); _s.Smtp.SmtpPort = port > 0 ? port : 587;
            _s.Smtp.Ssl = _smtpSsl.Checked;
            _s.Smtp.SmtpUser = _smtpUser.Text.Trim();
            _s.Smtp.SmtpPassword = _smtpPass.Text;
            _s.Smtp.From = _smtpFrom.Text.Trim();
            _s.EmployeeLang = _empLang.Value;
            _s.EmployeeTheme = _empTheme.Value;

            // A malformed entry here would otherwise surface only later, on
            // a work PC that has to be reached.
            string why;
            Net.AddressList v;
            // Checked only on validating saves and only when the field is not blank; blank is left
            // to ValidateInput.
            if (validate && !string.IsNullOrWhiteSpace(_s.VpnSources)
                && !Net.AddressList.TryParse(_s.VpnSources, out v, out why))
            {
                Ui.Ui.Warn(this, why);
                // Returns before writing to disk, though the bad text is already in _s in memory.
                return false;
            }

            try
            {
                // Written with the current master password; a failure returns false and is shown
                // only on validating saves.
                _s.Save(_master);
                return true;
            }
            catch (Exception ex)
            {
                if (validate) Ui.Ui.Error(this, ex.Message);
                return false;
            }
        }

        // --------------------------------------------------------------- mail

        MailSettings CurrentMail(string to)
        {
            // Saving first copies the on-screen SMTP fields into _s, so the mail settings below
            // match what is on screen.
            SaveSettings(false);
            return new MailSettings
            {
                To = to, SmtpHost = _s.Smtp.SmtpHost, SmtpPort = _s.Smtp.SmtpPort,
                Ssl = _s.Smtp.Ssl, SmtpUser = _s.Smtp.SmtpUser,
                SmtpPassword = _s.Smtp.SmtpPassword, From = _s.Smtp.From
            };
        }

        void SendTest()
        {
            // Checks the on-screen field, before anything is saved.
            if (string.IsNullOrWhiteSpace(_smtpHost.Text))
            {
                Ui.Ui.Warn(this, L.T("Укажите SMTP-сервер.", "Enter the SMTP server.")); return;
            }
            // The suggested recipient is the log address, or the SMTP login when the log address
            // is blank.
            var to = Ui.Ui.Prompt(this, L.T("Тестовое письмо", "Test e-mail"), L.T("На какой адрес отправить?", "Send to which address?"),
                                  string.IsNullOrWhiteSpace(_logMail.Text) ? _smtpUser.Text : _logMail.Text);
            // Cancel or a blank answer sends nothing.
            if (string.IsNullOrWhiteSpace(to)) return;

            Cursor = Cursors.WaitCursor;
            try
            {
                Mail.Mailer.Send(CurrentMail(to.Trim()), "[GalnoNo] " + L.T("Тестовое письмо", "Test e-mail"),
                    L.T("Если вы читаете это письмо, настройки SMTP в упаковщике GalnoNo верны.", "If you are reading this, the SMTP settings in GalnoNo Packager are correct."));
                Ui.Ui.Info(this, L.T("Письмо отправлено.", "E-mail sent."));
            }
            catch (Exception ex)
            {
                // A MailException carries its own message; any other exception shows its innermost
                // cause.
                Ui.Ui.Error(this, L.T("Не удалось отправить письмо:\n\n", "Could not send the e-mail:\n\n") + (ex is Mail.MailException ? ex.Message : ex.GetBaseException().Message));
            }
            finally { Cursor = Cursors.Default; }
        }

        void CreateFiles()
        {
            // Settings are validated and saved first; the package is made
            // from the saved values.
            if (!SaveSettings(true)) return;

            // May switch to the Settings tab to point at the field at fault.
            var valid = ValidateInput();
            if (valid != null) { Ui.Ui.Warn(this, valid); return; }

            var label = _label.Text.Trim();
            var folder = Generator.FolderFor(label);
            // Files only: a Users folder left behind empty by a deleted
            // employee is not something worth asking about.
            if (Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0 &&
                !Ui.Ui.Ask(this, L.F("Папка {0} уже есть.\nЗаменить файлы в ней?", "The folder {0} already exists.\nReplace its files?", folder))) return;

            // A seat is reserved before anything is built.
            LicenseVerdict granted;
            Cursor = Cursors.WaitCursor;
            // Reserve may take a while, so the wait cursor is shown and then restored even on an
            // exception.
            try { granted = LicenseManager.Reserve(_s, label); }
            finally { Cursor = Cursors.Default; }
            // Saved before the verdict is read, so the reservation state is kept even when it is
            // refused; a refusal stops here, before anything is built.
            SaveSettings(false);
            if (!granted.Allowed) { Ui.Ui.Warn(this, granted.Message); return; }

            var config = new ServerConfig
            {
                Ui = new PublicInfo
                {
                    Lang = _s.EmployeeLang == UiPrefs.Auto ? null : _s.EmployeeLang,
                    Theme = _s.EmployeeTheme == UiPrefs.Auto ? null : _s.EmployeeTheme,
                    // Shown in the client's "About" window.
                    Owner = LicenseOwner
                },
                Label = label,
                VpnSources = _s.VpnSources,
                Mail = string.IsNullOrWhiteSpace(_logMail.Text) ? null : CurrentMail(_logMail.Text.Trim()),
                Pairing = new ServerPairing { ObserveOnly = _observe.Checked },
                Client = new ClientSeed
                {
                    Vpn = new VpnSettings
                    {
                        Server = _s.VpnServer,
                        // Sent only where it is used: it is secret, so a
                        // package for an IKEv2 gateway should not carry it.
                        Psk = VpnProtocol.NeedsPsk(_s.VpnProtocol) ? _s.Psk : null,
                        User = _vpnUser.Text.Trim(), Password = _vpnPass.Text,
                        // The default protocol is omitted.
                        Protocol = _s.VpnProtocol == VpnProtocol.L2tp ? null : _s.VpnProtocol
                    },
                    Rdp = new RdpSettings
                    {
                        FullScreen = _full.Checked, MultiMonitor = _multi.Checked,
                        Clipboard = _clip.Checked, LocalDrives = _drives.Checked, Printers = _printers.Checked
                    }
                }
            };

            Cursor = Cursors.WaitCursor;
            GeneratedFiles files;
            // On failure the error is shown and the method ends: no journal entry and no stored
            // code.
            try { files = Generator.Create(config); }
            catch (Exception ex) { Ui.Ui.Error(this, L.T("Не удалось создать файлы:\n\n", "Could not create the files:\n\n") + ex.Message); return; }
            finally { Cursor = Cursors.Default; config.WipeSecrets(); }

            try
            {
                // The round-trip ("o") time string is what ReloadIssued parses back; the work PC
                // is not known yet, so a placeholder stands in the Host column.
                var entry = new IssuedEntry
                {
                    DateUtc = DateTime.UtcNow.ToString("o"), Label = label,
                    Host = L.T("(определит мастер)", "(set by setup)"), VpnUser = _vpnUser.Text.Trim(),
                    Mail = config.Mail != null ? config.Mail.To : null
                };
                IssuedLog.Add(entry);
                // Stored under the same key ShowCode and DeleteEntry compute from this entry.
                _s.Codes[CodeKey(entry)] = files.InstallCode;
                SaveSettings(false);
            }
            catch { /* the journal is a copy; the archive is what matters */ }

            // Any note the reservation returned is shown before the result window.
            if (granted.Message != null) Ui.Ui.Info(this, granted.Message);

            using (var form = new ResultForm(files, label, _vpnUser.Text.Trim()))
                form.ShowDialog(this);
            // Runs after the result window closes, ready for the next employee.
            ClearEmployee();
        }

        /// <summary>
        /// Returns null when everything passes, otherwise the message for the first check that
        /// fails, in the order below. For example an L2TP setup with an empty PSK switches to
        /// Settings and names both the gateway and the key.
        /// </summary>
        string ValidateInput()
        {
            Net.AddressList sources;
            string err;

            if (string.IsNullOrWhiteSpace(_s.VpnServer) || (VpnProtocol.NeedsPsk(_s.VpnProtocol) && string.IsNullOrEmpty(_s.Psk)))
            {
                _tabs.SelectedIndex = SettingsTab;
                return VpnProtocol.NeedsPsk(_s.VpnProtocol)
                    ? L.T("Заполните адрес VPN-шлюза и общий ключ на вкладке «Настройки».", "Fill in the VPN gateway address and pre-shared key on the Settings tab.")
                    : L.T("Заполните адрес VPN-шлюза на вкладке «Настройки».", "Fill in the VPN gateway address on the Settings tab.");
            }

            // Without a pre-shared key Windows checks the gateway name against
            // its certificate, so an IP address will most likely fail.
            IPAddress addr;
            if (!VpnProtocol.NeedsPsk(_s.VpnProtocol) && IPAddress.TryParse(_s.VpnServer, out addr)
                && !Ui.Ui.Ask(this, L.F("Для {0} адрес шлюза обычно указывают именем (vpn.company.ru): Windows сверяет его с сертификатом шлюза. С IP-адресом подключение, скорее всего, не пройдёт. Всё равно продолжить?",
                    "For {0} the gateway address is usually a name (vpn.company.com): Windows checks it against the gateway certificate. With an IP address the connection will most likely fail. Continue anyway?", VpnProtocol.Title(_s.VpnProtocol))))
            {
                _tabs.SelectedIndex = SettingsTab;
                return L.T("Укажите имя шлюза на вкладке «Настройки».", "Enter the gateway name on the Settings tab.");
            }

            // Unlike SaveSettings, this runs even on a blank field, so a value AddressList cannot
            // parse stops the package here.
            if (!Net.AddressList.TryParse(_s.VpnSources, out sources, out err))
            {
                _tabs.SelectedIndex = SettingsTab;
                return L.T("Укажите, откуда приходят VPN-подключения (вкладка «Настройки»): ", "Specify where VPN connections come from (Settings tab): ") + err;
            }

            // Checked after the settings and before the employee's own fields.
            err = Templates.Check();
            if (err != null) return err;

            if (string.IsNullOrWhiteSpace(_label.Text)) return L.T("Укажите имя сотрудника.", "Enter the employee name.");
            // The login must contain non-space text, but the password only has to be non-empty, so
            // a password of spaces is accepted.
            if (string.IsNullOrWhiteSpace(_vpnUser.Text) || string.IsNullOrEmpty(_vpnPass.Text))
                return L.T("Укажите логин и пароль VPN.", "Enter the VPN login and password.");

            if (!string.IsNullOrWhiteSpace(_logMail.Text))
            {
                // The SMTP host is checked in the saved settings, so a log address without a mail
                // server sends the user to Settings.
                if (string.IsNullOrWhiteSpace(_s.Smtp.SmtpHost))
                {
                    _tabs.SelectedIndex = SettingsTab;
                    return L.T("Для журнала на почту заполните настройки SMTP.", "Fill in the SMTP settings to e-mail the log.");
                }
                // MailAddress rather than a contains("@") test; only the first
                // of several comma- or semicolon-separated addresses is checked.
                try { new System.Net.Mail.MailAddress(_logMail.Text.Trim().Split(',', ';')[0].Trim()); }
                catch { return L.T("Неверный адрес почты для журнала.", "Invalid log e-mail address."); }
            }
            return null;
        }

    }
}
