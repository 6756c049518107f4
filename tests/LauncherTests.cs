/*
 * Checks the installed launcher.exe: which port it starts the connector on, that a second launch
 * reuses a running connector, and what open waits for. It also checks how supervise restarts the
 * connector and ends from the tray menu. Installed lays out each Home with every optional step
 * left out, so only what the test itself starts is running.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    /// <summary>The launcher as the installer lays it out, with nothing started.</summary>
    static Home Installed(int port)
    {
        Home home = new Home();
        home.Install(port, "--no-shortcut", "--no-autostart", "--no-start", "--no-registry");
        return home;
    }

    [Fact]
    public void StartsTheConnectorOnceOnTheConfigPort()
    {
        int port = Home.FreePort();
        using (Home home = Installed(port))
        {
            // The port in data/config.json wins over the argument.
            Assert.Equal(0, home.Mono(home.Launcher, Home.FreePort().ToString()).ExitCode);
            // The test waits on the config port, not on the one passed as an argument.
            Home.WaitFor(() => Home.Get(port, "/wx/info") != null, 30, "the connector");
            List<int> first = home.Pids("wx-connector.cjs");
            Assert.Single(first);

            Run again = home.Mono(home.Launcher);
            // The pause gives a second connector time to appear, so an equal pid list and no
            // EADDRINUSE line mean none was started.
            Thread.Sleep(2000);
            Assert.Equal(first, home.Pids("wx-connector.cjs"));
            Assert.DoesNotContain("EADDRINUSE", again.Output);
        }
    }

    [Fact]
    public void UsesPortTxtWithoutConfig()
    {
        int port = Home.FreePort();
        // The install uses another free port, so an answer on the port.txt port shows the file was
        // read.
        using (Home home = Installed(Home.FreePort()))
        {
            File.Delete(home.Data("config.json"));
            // The trailing newline must be tolerated when the number is read.
            File.WriteAllText(home.Data("port.txt"), port + "\n");
            home.Mono(home.Launcher);
            Home.WaitFor(() => Home.Get(port, "/wx/info") != null, 30, "the connector on the port.txt port");
        }
    }

    [Fact]
    public void OpenWaitsUntilTheAdminPageAnswers()
    {
        int port = Home.FreePort();
        using (Home home = Installed(port))
        {
            // open must exit with 0 only once the admin page answers, and that page names the
            // port.
            Assert.Equal(0, home.Mono(home.Launcher, "open").ExitCode);
            Assert.Contains("端口 " + port, Home.Get(port, "/"));
        }
    }

    [Fact]
    public void AnotherMachinesConnectorIsSomeoneElses()
    {
        int port = Home.FreePort();
        using (Home home = Installed(port))
        {
            // This home's machine.json holds the mid "mine" under ~/.config/怪兽CODE.
            string mine = home.Under(".config", "怪兽CODE");
            Directory.CreateDirectory(mine);
            File.WriteAllText(Path.Combine(mine, "machine.json"), "{\"mid\":\"mine\"}");
            // A connector with another machine.json, and so another mid, holds the port.
            home.Start("node", new Dictionary<string, string> { { "APPDATA", home.Under("other") } }, Path.Combine(home.InstallDir, "wx-connector.cjs"));
            Home.WaitFor(() => Home.Get(port, "/wx/info") != null, 30, "the other connector");

            // So the launcher starts its own, which finds the port taken.
            Run r = home.Mono(home.Launcher);
            // The EADDRINUSE line comes from the launcher's node child, whose output reaches this
            // Run's pipes.
            Home.WaitFor(() => r.Output.Contains("EADDRINUSE"), 30, "the launcher's connector to find the port taken");
        }
    }

    [Fact]
    public void SuperviseRestartsTheConnectorAndTheTrayExitEndsBoth()
    {
        int port = Home.FreePort();
        using (Home home = Installed(port))
        using (Process trayer = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 100 --heighttype pixel --height 24 --SetDockType false"))
        {
            try
            {
                home.Start("mono", null, home.Launcher, "supervise");
                // The test waits for both an answer and exactly one connector before taking its
                // pid.
                Home.WaitFor(() => Home.Get(port, "/wx/info") != null && home.Pids("wx-connector.cjs").Count == 1, 40, "the connector");
                int first = home.Pids("wx-connector.cjs")[0];
                // The supervisor must start a replacement with a new pid that answers again.
                Process.GetProcessById(first).Kill();
                Home.WaitFor(() =>
                {
                    List<int> now = home.Pids("wx-connector.cjs");
                    return now.Count == 1 && now[0] != first && Home.Get(port, "/wx/info") != null;
                }, 40, "the connector to be started again");

                // Right-click the tray icon, then choose 退出怪兽CODE, the menu's third row.
                Thread.Sleep(2000);
                // Button 3 is the right button; the icon sits at 12,12 inside the 24-pixel-high
                // tray.
                Process.Start("xdotool", "mousemove 12 12 click 3").WaitForExit();
                Thread.Sleep(1000);
                Process.Start("xdotool", "mousemove 100 58 click 1").WaitForExit();
                // Choosing exit must end both the supervisor and its connector.
                Home.WaitFor(() => home.Pids("").Count == 0, 20, "the supervisor and the connector to end");
            }
            finally { trayer.Kill(); }
        }
    }
}
