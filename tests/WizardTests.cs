/*
 * Shows MainForm on an STA thread with its own message loop and drives it from the test thread
 * through Invoke. A first click with an empty key must fail and leave the form open. A second
 * click with a key and a free port must install, start the connector and close the form, and the
 * finally writes stop.flag so a started supervisor ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Drives OpenAssist's MainForm in this process, on its own UI thread. The install lands under this
/// process's HOME, which the Test target sets to a folder of its own.
/// </summary>
public class WizardTests
{
    [Fact]
    public void InstallsThroughTheForm()
    {
        Form form = null;
        Thread ui = new Thread(() =>
        {
            Type type = Assembly.LoadFrom(Home.OpenAssistExe).GetType("OpenAssist.MainForm");
            form = (Form)Activator.CreateInstance(type, true);
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Invoke needs the window handle, so nothing is sent to the form before it exists.
        Home.WaitFor(() => form != null && form.IsHandleCreated, 30, "the wizard");
        int port = Home.FreePort();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "怪兽CODE");
        try
        {
            Assert.Equal("怪兽CODE 安装向导", form.Text);
            ClickInstall(form, "安装失败");
            Assert.True(form.Visible);

            // The controls are changed on the UI thread, which owns them.
            form.Invoke((MethodInvoker)delegate
            {
                form.Controls.Find("keyBox", true)[0].Text = "KEY";
                ((NumericUpDown)form.Controls.Find("portBox", true)[0]).Value = port;
            });
            ClickInstall(form, "安装完成");
            Home.WaitFor(() => Home.Get(port, "/wx/info") != null, 40, "the connector");
            Assert.Contains("\"port\":" + port, File.ReadAllText(Path.Combine(dir, "data", "config.json")));
            // The join succeeds only if Finish closed the form and so ended Application.Run.
            Assert.True(ui.Join(10000));
        }
        finally
        {
            // The data folder exists only if the install got that far; otherwise no stop.flag is
            // written.
            if (Directory.Exists(Path.Combine(dir, "data")))
            {
                File.WriteAllText(Path.Combine(dir, "data", "stop.flag"), "");
                Home.WaitFor(() => Home.Get(port, "/wx/info") == null, 20, "the supervisor to stop");
            }
        }
    }

    /// <summary>Clicks 安装, waits for the message box with this caption, then closes it.</summary>
    static void ClickInstall(Form form, string caption)
    {
        // BeginInvoke queues the click and returns at once; the message box comes later from
        // Finish, and its modal loop keeps serving the Invoke calls below.
        form.BeginInvoke((MethodInvoker)delegate { ((Button)form.Controls.Find("installButton", true)[0]).PerformClick(); });
        Form dialog = null;
        // Each poll searches the open forms on the UI thread for one whose caption matches.
        Home.WaitFor(() => (dialog = (Form)form.Invoke((Func<Form>)(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption)))) != null, 60, caption);
        // Closing the box returns from MessageBox.Show, after which a successful Finish closes the
        // form.
        form.Invoke((MethodInvoker)dialog.Close);
    }
}
