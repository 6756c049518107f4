/*
 * Runs OpenAssist.exe in silent mode under a fresh Home and checks its exit code and its INSTALL
 * lines. It also checks what the run leaves in the install folder, on the desktop, in Mono's
 * registry files and among running processes. Disposing each Home ends whatever the install
 * started and deletes its folder.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void TestModeChecksAndChangesNothing()
    {
        using (Home home = new Home())
        {
            Run r = home.Mono(Home.OpenAssistExe, "--silent", "KEY", "--test", "--port", Home.FreePort().ToString());
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("INSTALL TEST OK KEY", r.Output);
            Assert.False(Directory.Exists(home.InstallDir));
        }
    }

    [Fact]
    public void EmptyKeyBadPortAndBusyPortFail()
    {
        using (Home home = new Home())
        {
            // Binding port 0 takes a free port that stays bound until the finally, so the third
            // run meets a busy port.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                string busyPort = ((IPEndPoint)busy.LocalEndpoint).Port.ToString();
                // A whitespace key, port 0 and a busy port must each exit with 1 and print an
                // INSTALL FAIL line.
                Run[] runs =
                {
                    home.Mono(Home.OpenAssistExe, "--silent", " ", "--port", Home.FreePort().ToString()),
                    home.Mono(Home.OpenAssistExe, "--silent", "KEY", "--port", "0"),
                    home.Mono(Home.OpenAssistExe, "--silent", "KEY", "--port", busyPort),
                };
                foreach (Run r in runs)
                {
                    Assert.Equal(1, r.ExitCode);
                    Assert.StartsWith("INSTALL FAIL ", r.Output);
                }
                // Only the busy-port message must name the port.
                Assert.Contains(busyPort, runs[2].Output);
            }
            finally { busy.Stop(); }
            // No failure may have created the install folder.
            Assert.False(Directory.Exists(home.InstallDir));
        }
    }

    [Fact]
    public void InstallsAndLeavesTheConnectorUnderTheSupervisor()
    {
        using (Home home = new Home())
        {
            int port = Home.FreePort();
            string ws = home.Under("my ws");
            Run r = home.Install(port, "--workspace", ws, "--key", "API");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("INSTALL OK KEY", r.Output);
            // An answering connector shows the default start step worked; exactly one supervise
            // process must run for this home.
            Home.WaitFor(() => Home.Get(port, "/wx/info") != null, 40, "the connector");
            Assert.Single(home.Pids("launcher.exe supervise"));

            string config = File.ReadAllText(home.Data("config.json"));
            Assert.Contains("\"port\":" + port, config);
            Assert.Contains("\"apiKey\":\"API\"", config);
            Assert.True(Directory.Exists(ws));
            Assert.Contains("launcher.exe\" open", File.ReadAllText(home.Under("Desktop", "怪兽CODE.cmd")));
            // Mono keeps the registry as files under ~/.mono/registry with lower-cased key names,
            // as these paths show.
            Assert.Contains("supervise", File.ReadAllText(home.Under(".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
            Assert.Contains(home.InstallDir, File.ReadAllText(home.Under(".mono", "registry", "CurrentUser", "software", "怪兽code", "values.xml")));

            // The supervisor ends, with the connector, once data/stop.flag is written.
            File.WriteAllText(home.Data("stop.flag"), "");
            // Every process naming this home must end, not just the supervisor.
            Home.WaitFor(() => home.Pids("").Count == 0, 20, "the supervisor and the connector to end");
            Assert.Null(Home.Get(port, "/wx/info"));
        }
    }

    [Fact]
    public void EachNoOptionLeavesItsStepOut()
    {
        using (Home home = new Home())
        {
            int port = Home.FreePort();
            Run r = home.Install(port, "--no-shortcut", "--no-autostart", "--no-start", "--no-registry");
            Assert.Contains("INSTALL OK KEY", r.Output);
            Assert.True(File.Exists(home.Launcher));
            // The default workspace lands under HOME even with every optional step left out.
            Assert.True(Directory.Exists(home.Under("怪兽CODE工作区")));
            Assert.False(File.Exists(home.Under("Desktop", "怪兽CODE.cmd")));
            // With autostart and registry both off, nothing creates Mono's registry folder.
            Assert.False(Directory.Exists(home.Under(".mono", "registry")));
            // Start was left out, so nothing runs for this home.
            Assert.Empty(home.Pids(""));
        }
    }
}
