/*
 * Static helpers that build the WinForms pieces the forms share: two-column label/field grids,
 * card pages and hosts, styled labels, text and password boxes, a right-aligned button footer,
 * message boxes, a text prompt and a crash handler. Grid is meant to be filled with the Row and
 * Wide extensions, each of which appends one auto-sized row. Colours and buttons come from Brand,
 * and Card, CardHost, Footer and ModernCheck supply the styled containers. Message boxes are
 * titled GalnoNo and use a hidden topmost form as owner when none is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalnoNo.Common.Ui
{
    /// <summary>Shared building blocks for the forms.</summary>
    public static class Ui
    {
        /// <summary>
        /// Column 0 sizes to its widest label and column 1 takes the rest of the width.
        /// </summary>
        public static TableLayoutPanel Grid()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 4),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100F),
                },
            };
        }

        public static T Row<T>(this TableLayoutPanel grid, string label, T control) where T : Control
        {
            // The post-increment returns the old count, so the new row's index is that value and
            // rows appear in call order.
            int r = grid.RowCount++;
            // Each row gets its own AutoSize style so it fits its tallest control.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label l = new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 10, 3),
            };
            grid.Controls.Add(l, 0, r);

            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // A control tagged "compound", as PasswordBox's panel is, gets no outer margin; any
            // other control gets 3 on every side. Anchoring left and right stretches the field
            // across column 1.
            control.Margin = control.Tag as string == "compound" ? new Padding(0) : new Padding(3, 3, 3, 3);
            grid.Controls.Add(control, 1, r);
            return control;
        }

        public static T Wide<T>(this TableLayoutPanel grid, T control) where T : Control
        {
            int r = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(control, 0, r);
            // Spans both columns and has no label.
            grid.SetColumnSpan(control, 2);
            return control;
        }

        /// <summary>Page for TabControl.TabPages: a scrollable page with the content in a card.</summary>
        public static Panel CardPage(Control content)
        {
            Panel root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14, 4, 14, 12) };
            // The card docks to the top and grows with its content, so taller content makes the
            // outer panel scroll instead of stretching the card.
            var card = new Card { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            content.Dock = DockStyle.Top;
            card.Controls.Add(content);
            root.Controls.Add(card);
            return root;
        }

        /// <summary>Wraps a compact form in a card.</summary>
        public static CardHost InCard(Control body, bool compact = false)
        {
            // Replaces any padding the body already had.
            body.Padding = new Padding(2);
            return new CardHost(body, compact);
        }

        public static Card FillCard(params Control[] content)
        {
            Card card = new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10) };
            // Added in reverse because WinForms docks the last-added control first, so with Top
            // docking content[0] ends up at the top.
            for (int i = content.Length - 1; i >= 0; i--)
                card.Controls.Add(content[i]);
            return card;
        }

        public static Label Section(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Brand.Navy,
                Font = new Font("Segoe UI Semibold", 10.5F),
                Margin = new Padding(0, 12, 3, 4),
            };
        }

        public static Label Hint(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Brand.Muted,
                MaximumSize = new Size(560, 0),
                Margin = new Padding(3, 0, 3, 6),
            };
        }

        public static TextBox Text(string value = "", bool isPassword = false)
        {
            // A null value becomes empty text.
            TextBox box = new TextBox { Text = value ?? "", Width = 300 };
            if (isPassword) box.UseSystemPasswordChar = true;
            return box;
        }

        /// <summary>A password field with a "show" switch.</summary>
        public static Panel PasswordBox(out TextBox box, string value = "")
        {
            // The text box column takes the remaining width and the switch column sizes to its
            // text; the "compound" tag tells Row to leave out the outer margin.
            TableLayoutPanel panel = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Tag = "compound",
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.AutoSize),
                },
            };

            TextBox tb = Text(value, true);
            tb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            tb.Margin = new Padding(0, 0, 3, 0);

            ModernCheck eye = new ModernCheck
            {
                Text = L.T("показать", "show"),
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 2, 0, 0),
            };
            // Ticking show turns the password mask off, and unticking turns it back on.
            eye.CheckedChanged += (s, e) => tb.UseSystemPasswordChar = !eye.Checked;

            panel.Controls.Add(tb, 0, 0);
            panel.Controls.Add(eye, 1, 0);
            // The inner text box is handed back through box so callers can read it; the panel is
            // what goes into the layout.
            box = tb;
            return panel;
        }

        public static FlowLayoutPanel Buttons(params Control[] buttons)
        {
            // RightToLeft flow puts the first control passed at the far right, so Prompt's
            // Buttons(cancel, ok) shows Cancel rightmost with OK to its left.
            Footer panel = new Footer
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 10, 14, 12),
            };
            foreach (Control b in buttons)
                panel.Controls.Add(b);
            return panel;
        }

        public static void Info(IWin32Window owner, string text) { Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        public static void Warn(IWin32Window owner, string text) { Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        public static void Error(IWin32Window owner, string text) { Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        public static bool Ask(IWin32Window owner, string text)
        {
            // True only for Yes; No or closing the box gives false.
            return Show(owner, text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>Modal dialog with the GalnoNo title. With no owner it centres on the screen.</summary>
        static DialogResult Show(IWin32Window owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (owner != null)
                return MessageBox.Show(owner, text, "GalnoNo", buttons, icon);

            // A 1×1, fully transparent, borderless, topmost form centred on the screen becomes the
            // owner, and it is disposed once the message box closes.
            using (Form dummy = new Form
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(1, 1),
                Opacity = 0,
            })
            {
                dummy.Show();
                dummy.Activate();
                return MessageBox.Show(dummy, text, "GalnoNo", buttons, icon);
            }
        }

        /// <summary>Text input in brand style. null means "cancelled".</summary>
        public static string Prompt(IWin32Window owner, string title, string text, string value = "", bool secret = false, int lines = 1)
        {
            using (Form dialog = new Form())
            {
                Brand.Apply(dialog);
                dialog.Text = title;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = dialog.MinimizeBox = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false;
                // Multi-line prompts get a taller window: a client height of 210 instead of 170.
                dialog.ClientSize = new Size(460, lines > 1 ? 210 : 170);

                FlowLayoutPanel layout = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new Padding(14, 12, 14, 4),
                };

                Label prompt = new Label
                {
                    Text = text,
                    AutoSize = true,
                    MaximumSize = new Size(420, 0),
                    Margin = new Padding(3, 0, 3, 4),
                };
                layout.Controls.Add(prompt);

                TextBox box = Text(value, secret);
                box.Width = 410;
                // A secret prompt stays single-line even when lines > 1, because the password mask
                // has no effect on a multiline text box.
                if (lines > 1 && !secret)
                {
                    box.Multiline = true;
                    box.WordWrap = true;
                    // Enter is not taken by the box, so it still presses the dialog's OK button.
                    box.AcceptsReturn = false;
                    // Height fits the requested number of text lines plus 4 pixels; for example, 3
                    // lines of a 15-pixel font give 49.
                    box.Height = box.Font.Height * lines + 4;
                }
                layout.Controls.Add(box);

                Button ok = Brand.PrimaryButton("OK");
                ok.DialogResult = DialogResult.OK;
                Button cancel = Brand.Button(L.T("Отмена", "Cancel"));
                cancel.DialogResult = DialogResult.Cancel;
                // Enter presses OK and Esc presses Cancel.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;

                // The layout is added before the bottom-docked footer, so the footer is docked
                // first and keeps the bottom strip while the layout fills what is left.
                dialog.Controls.Add(layout);
                dialog.Controls.Add(Buttons(cancel, ok));

                // Cancel, Esc or closing the window gives null; OK returns the text even when it
                // is empty, so callers can tell a cancel from a blank answer.
                return dialog.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>Programme errors would otherwise close the window with no trace.</summary>
        public static void InstallCrashHandler()
        {
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // program; WinForms requires this call before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ShowCrash(e.Exception);
            // Exceptions on other threads arrive here; an object that is not an Exception is
            // passed on as null.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowCrash(e.ExceptionObject as Exception);
        }

        static void ShowCrash(Exception ex)
        {
            // Any failure while showing the box is swallowed, so the handler itself never throws.
            try
            {
                // Concatenation shows the exception's full ToString, stack trace included; a null
                // ex shows only the heading.
                MessageBox.Show(L.T("Непредвиденная ошибка:\n\n", "Unexpected error:\n\n") + ex,
                    "GalnoNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
