/*
 * Asks for the packager's master password and hands back the settings it unlocks, or creates a
 * master password when there is none yet. With no settings file, or a legacy one, the form runs in
 * create mode: two matching entries of at least MinLength characters, after which new or migrated
 * settings are saved under that password. Otherwise the password is checked by loading the
 * settings on a background task, while LoginGuard throttles wrong attempts and a half-second timer
 * refreshes the lockout message. Settings and MasterPassword are set just before DialogResult
 * becomes OK. Forgot resets the settings and shows a fresh form, which then opens in create mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Common.Ui;

namespace GalnoNo.Packager
{
	sealed class LoginForm : Form
	{
		readonly bool _create;
		readonly bool _legacy;
		readonly TextBox _pass;
		/// <summary>
		/// Created only in create mode and null otherwise, so it is read only inside the create
		/// branch of Submit.
		/// </summary>
		readonly TextBox _pass2;
		readonly Button _ok = Brand.PrimaryButton(L.T("Войти", "Sign in"));
		readonly Label _status = new Label
		{
			AutoSize = true,
			ForeColor = Brand.Muted,
			MaximumSize = new Size(380, 0),
			MinimumSize = new Size(0, 36),
			Margin = new Padding(3, 8, 3, 3),
		};
		/// <summary>
		/// Runs only while LoginGuard reports a positive wait, so the countdown text updates twice
		/// a second. UpdateLock stops it once the wait ends, and FormClosed disposes it.
		/// </summary>
		readonly Timer _timer = new Timer { Interval = 500 };

		public const int MinLength = 8;

		public PackagerSettings Settings { get; private set; }
		public string MasterPassword { get; private set; }

		public LoginForm()
		{
			Brand.Apply(this);
			Text = "GalnoNo Packager";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(470, 330);

			//_create — мастер-пароля ещё нет, упаковщик только что установлен;
			//_legacy — файл есть, но под старым паролем, нужно задать новый.
			_legacy = PackagerSettings.Exists && PackagerSettings.IsLegacy;
			// A legacy file also counts as create mode, so it goes through password creation and
			// is migrated by LoadLegacy in Submit.
			_create = !PackagerSettings.Exists || _legacy;

			var body = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.TopDown,
				WrapContents = false,
				Padding = new Padding(22, 12, 22, 6),
			};

			body.Controls.Add(Ui.Section(_create
				? L.T("Создайте мастер-пароль", "Create a master password") : L.T("Мастер-пароль", "Master password")));

			if (_create)
			{
				body.Controls.Add(Ui.Hint(L.T(
					"Он защищает упаковщик и его настройки (общий ключ VPN, пароль почты). " +
					"Восстановить его нельзя — запишите в надёжном месте.",
					"It protects the packager and its settings (VPN pre-shared key, mail password). " +
					"It cannot be recovered — keep it somewhere safe.")));
			}

			var pb = Ui.PasswordBox(out _pass);
			pb.Width = 380;
			pb.Dock = DockStyle.None;
			body.Controls.Add(pb);

			if (_create)
			{
				body.Controls.Add(new Label { Text = L.T("Повторите", "Repeat"), AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
				_pass2 = Ui.Text(isPassword: true);
				_pass2.Width = 300;
				body.Controls.Add(_pass2);
				_ok.Text = L.T("Создать", "Create");
			}

			body.Controls.Add(_status);

			var buttons = Ui.Buttons(_ok);
			if (!_create)
			{
				var forgot = Brand.Link(L.T("Забыли пароль?", "Forgot the password?"), Forgot);
				forgot.Margin = new Padding(3, 8, 20, 3);
				buttons.Controls.Add(forgot);
			}
			Controls.Add(Ui.InCard(body, false));
			Controls.Add(buttons);
			Controls.Add(Brand.Header(L.T("упаковщик доступов", "access packager")));
			AcceptButton = _ok;

			_ok.Click += (s, e) => Submit();
			_timer.Tick += (s, e) => UpdateLock();
			// Calling UpdateLock on Shown disables the button at once if LoginGuard already
			// reports a wait, before the user types anything.
			Shown += (s, e) => { UpdateLock(); _pass.Focus(); };
			FormClosed += (s, e) => _timer.Dispose();
		}

		void UpdateLock()
		{
			// Create mode has no attempts to throttle, so the button is never locked and the timer
			// never starts.
			if (_create) return;
			var wait = LoginGuard.Wait;
			if (wait > TimeSpan.Zero)
			{
				_ok.Enabled = false;
				_status.ForeColor = Brand.Red.Fore();
				_status.Text = LoginGuard.Locked
					? L.F("Слишком много неверных попыток. Вход заблокирован на {0}.", "Too many wrong attempts. Sign-in is locked for {0}.", TimeLeft(wait))
					: L.F("Неверный пароль. Следующая попытка через {0}.", "Wrong password. Next attempt in {0}.", TimeLeft(wait));
				_timer.Start();
			}
			else
			{
				_timer.Stop();
				_ok.Enabled = true;
				var f = LoginGuard.Failures;
				// The counter appears only between 1 and MaxFailures − 1. At zero or at the limit,
				// the status text is left as it was.
				if (f > 0 && f < LoginGuard.MaxFailures)
				{
					_status.ForeColor = Brand.Muted.Fore();
					_status.Text = L.F("Неверных попыток: {0} из {1}.", "Wrong attempts: {0} of {1}.", f, LoginGuard.MaxFailures);
				}
			}
		}

		/// <summary>
		/// Rounds up so the countdown never shows zero while still waiting. For example, 59.2 s
		/// gives "60 s", and 61 s gives 1.0167 minutes, which becomes "2 min".
		/// </summary>
		static string TimeLeft(TimeSpan t)
			=> t.TotalSeconds < 60
				? L.F("{0} с", "{0} s", (int)Math.Ceiling(t.TotalSeconds))
				: L.F("{0} мин", "{0} min", (int)Math.Ceiling(t.TotalMinutes));

		void Submit()
		{
			var pwd = _pass.Text;
			if (_create)
			{
				// A failed check returns with the form still open, so the user can correct the
				// input.
				if (pwd.Length < MinLength) { Ui.Warn(this, L.F("Мастер-пароль — не короче {0} символов.", "The master password must be at least {0} characters.", MinLength)); return; }
				if (pwd != _pass2.Text)   { Ui.Warn(this, L.T("Пароли не совпадают.", "The passwords do not match.")); return; }
				//Первый запуск или миграция со старого файла настроек.
				var s = _legacy ? PackagerSettings.LoadLegacy() : new PackagerSettings();
				Cursor = Cursors.WaitCursor;
				// If the save throws, the cursor is restored and the form stays open. LoginGuard
				// is reset only after a successful save.
				try { s.Save(pwd); }
				catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(this, ex.Message); return; }
				Cursor = Cursors.Default;
				LoginGuard.Reset();
				Settings = s;
				MasterPassword = pwd;
				DialogResult = DialogResult.OK;
				return;
			}

			// While a wait is still running, the message is refreshed instead of trying the
			// password.
			if (LoginGuard.Wait > TimeSpan.Zero) { UpdateLock(); return; }

			//Проверка пароля долгая — уводим в фон, чтобы окно не «повисало».
			_ok.Enabled = false;
			Cursor = Cursors.WaitCursor;
			// Loading runs off the UI thread. The continuation uses the UI context, so it can
			// touch controls and DialogResult. Only BadPasswordException becomes null and counts
			// as a failed attempt; any other error is shown and the button is enabled again.
			System.Threading.Tasks.Task.Run(() =>
			{
				try { return PackagerSettings.Load(pwd); }
				catch (GalnoNo.Common.Crypto.BadPasswordException) { return null; }
			}).ContinueWith(t =>
			{
				Cursor = Cursors.Default;
				// GetBaseException unwraps the AggregateException from the task, so the inner
				// error's message is shown.
				if (t.IsFaulted) { _ok.Enabled = true; Ui.Error(this, t.Exception.GetBaseException().Message); return; }
				if (t.Result == null)
				{
					// Fail records the attempt first, so UpdateLock then sees the new count and
					// any resulting wait.
					LoginGuard.Fail();
					_pass.SelectAll();
					UpdateLock();
					return;
				}
				LoginGuard.Reset();
				Settings = t.Result;
				MasterPassword = pwd;
				DialogResult = DialogResult.OK;
			}, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Мастер-пароль нельзя восстановить. Откат: пароль и общие настройки
		/// сбрасываются, дальше мастер-пароль создаётся заново.
		/// </summary>
		void Forgot()
		{
			if (!Ui.Ask(this,
				L.T("Мастер-пароль восстановить нельзя.\n\n" +
					"Можно сбросить его вместе с общими настройками (адрес шлюза, общий ключ, SMTP) — " +
					"их придётся ввести заново. Журнал выданных доступов сохранится, " +
					"уже выданные клиенты и серверы продолжат работать.\n\nСбросить?",
					"The master password cannot be recovered.\n\n" +
					"You can reset it together with the shared settings (gateway, pre-shared key, SMTP) — " +
					"you will have to enter them again. The issue log is kept " +
					"and already issued clients and servers keep working.\n\nReset?"))) return;
			// The reset must come before the new form is built, because its constructor reads
			// PackagerSettings.Exists to choose create mode.
			PackagerSettings.Reset();
			//Форма входа пересоздаётся уже в режиме создания пароля.
			using (var login = new LoginForm())
			{
				// This form is hidden while the nested dialog is open. Setting DialogResult
				// afterwards closes it either way, passing on the new form's result.
				Hide();
				if (login.ShowDialog() == DialogResult.OK)
				{
					Settings = login.Settings;
					MasterPassword = login.MasterPassword;
					DialogResult = DialogResult.OK;
				}
				else DialogResult = DialogResult.Cancel;
			}
		}
	}
}
