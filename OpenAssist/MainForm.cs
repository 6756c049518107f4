/*
 * The install wizard: one window with the fields that Installer.Run takes. Install runs
 * Installer.Run on a background thread and appends its progress lines to the log box on the UI
 * thread; an install error is shown in a message box and leaves the window open.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace OpenAssist
{
    /// <summary>
    /// The worker thread touches no control directly: Install copies the values first, and
    /// AppendLog and Finish reach the form only through BeginInvoke.
    /// </summary>
    class MainForm : Form
    {
        readonly TextBox keyBox = new TextBox { Name = "keyBox" };
        readonly TextBox workspaceBox = new TextBox { Name = "workspaceBox" };
        /// <summary>
        /// The API key is masked as it is typed.
        /// </summary>
        readonly TextBox apiKeyBox = new TextBox { Name = "apiKeyBox", UseSystemPasswordChar = true };
        /// <summary>
        /// The range keeps the port within what Check can probe; Install casts the decimal Value to
        /// int.
        /// </summary>
        readonly NumericUpDown portBox = new NumericUpDown { Name = "portBox", Minimum = 1, Maximum = 65535, Value = 4098 };
        readonly CheckBox shortcutBox = new CheckBox { Name = "shortcutBox", Text = "创建桌面快捷方式", Checked = true, AutoSize = true };
        readonly CheckBox autostartBox = new CheckBox { Name = "autostartBox", Text = "开机自动启动", Checked = true, AutoSize = true };
        readonly CheckBox startBox = new CheckBox { Name = "startBox", Text = "安装后立即启动", Checked = true, AutoSize = true };
        readonly Button installButton = new Button { Name = "installButton", Text = "安装" };
        readonly TextBox logBox = new TextBox { Name = "logBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public MainForm()
        {
            Text = "怪兽CODE 安装向导";
            ClientSize = new Size(480, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // The button sits right of the workspace field, which spans 105 to 375 in the row at
            // top 45.
            Button browse = new Button { Text = "浏览…", Bounds = new Rectangle(390, 45, 75, 23) };
            browse.Click += delegate
            {
                // The dialog opens at the typed folder; cancelling leaves the text as it was.
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = workspaceBox.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        workspaceBox.Text = dlg.SelectedPath;
            };

            AddRow("安装密钥", keyBox, 15, 360);
            AddRow("工作区目录", workspaceBox, 45, 270);
            AddRow("API 密钥", apiKeyBox, 75, 360);
            AddRow("端口", portBox, 105, 100);
            shortcutBox.Location = new Point(105, 140);
            autostartBox.Location = new Point(105, 165);
            startBox.Location = new Point(105, 190);
            installButton.Bounds = new Rectangle(390, 185, 75, 28);
            logBox.Bounds = new Rectangle(15, 225, 450, 160);
            installButton.Click += delegate { Install(); };
            Controls.AddRange(new Control[] { browse, shortcutBox, autostartBox, startBox, installButton, logBox });
            // Enter in any field starts the install, as if the button were clicked.
            AcceptButton = installButton;
        }

        void AddRow(string label, Control field, int top, int width)
        {
            Controls.Add(new Label { Text = label, Bounds = new Rectangle(15, top + 3, 90, 20) });
            // Labels take 15 to 105, so every field starts at 105 and only its width differs.
            field.Bounds = new Rectangle(105, top, width, 23);
            Controls.Add(field);
        }

        void Install()
        {
            // The key is trimmed, but the API key is kept as typed.
            string key = keyBox.Text.Trim(), ws = workspaceBox.Text.Trim(), apiKey = apiKeyBox.Text;
            int port = (int)portBox.Value;
            bool shortcut = shortcutBox.Checked, autostart = autostartBox.Checked, start = startBox.Checked;
            // This stops a second install from starting while one runs; Finish enables the button
            // again after both success and failure.
            installButton.Enabled = false;
            new Thread(delegate()
            {
                Exception error = null;
                try
                {
                    // An empty workspace is passed as null so Installer picks its default;
                    // noRegistry is always false here, so the registry record is always written.
                    Installer.Run(key, ws.Length == 0 ? null : ws, apiKey, autostart, shortcut, port, AppendLog, start, false);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // This is queued after every BeginInvoke from AppendLog, so all progress lines are
                // in the log before Finish shows a message.
                BeginInvoke((MethodInvoker)delegate { Finish(error); });
            }) { IsBackground = true }.Start();
        }

        void AppendLog(string line)
        {
            // AppendLog is called from the worker thread and also from Finish on the UI thread;
            // BeginInvoke queues the append in both cases.
            BeginInvoke((MethodInvoker)delegate { logBox.AppendText(line + Environment.NewLine); });
        }

        void Finish(Exception error)
        {
            installButton.Enabled = true;
            if (error != null)
            {
                AppendLog("安装失败：" + error.Message);
                MessageBox.Show(this, error.Message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The form stays open with the button enabled, so the fields can be corrected and
                // the install run again.
                return;
            }
            MessageBox.Show(this, "怪兽CODE 已安装完成。", "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing the form ends the Application.Run loop that shows it.
            Close();
        }
    }
}
