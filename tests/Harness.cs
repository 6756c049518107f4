/*
 * Runs the built programs under Mono the way a user does, each test with a HOME of its own (so the
 * install folder, the desktop, the registry and machine.json are its own), and asks the connector
 * stand-in over HTTP. Disposing the home kills whatever was started from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

sealed class Home : IDisposable
{
    public static readonly string OpenAssistExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenAssist.exe");

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "oa-test-" + Guid.NewGuid().ToString("N"));

    public Home() { Directory.CreateDirectory(Dir); }

    public string InstallDir { get { return Path.Combine(Dir, ".local", "share", "怪兽CODE"); } }

    public string Launcher { get { return Path.Combine(InstallDir, "launcher.exe"); } }

    public string Data(string name) { return Path.Combine(InstallDir, "data", name); }

    public string Under(params string[] parts) { return Path.Combine(new[] { Dir }.Concat(parts).ToArray()); }

    /// <summary>Starts a program with this HOME; node and mono children inherit the output pipes.</summary>
    public Run Start(string file, IDictionary<string, string> env, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "APPDATA" })
            psi.EnvironmentVariables.Remove(name);
        psi.EnvironmentVariables["HOME"] = Dir;
        if (env != null)
            foreach (KeyValuePair<string, string> e in env) psi.EnvironmentVariables[e.Key] = e.Value;
        return new Run(Process.Start(psi));
    }

    /// <summary>Runs a .exe under Mono and waits for that process alone, not for what it started.</summary>
    public Run Mono(params string[] args)
    {
        Run r = Start("mono", null, args);
        Assert(r.Process.WaitForExit(90000), "mono " + string.Join(" ", args) + " did not end");
        Thread.Sleep(300); // lets the output readers catch up
        return r;
    }

    public Run Install(int port, params string[] options)
    {
        return Mono(new[] { OpenAssistExe, "--silent", "KEY", "--port", port.ToString() }.Concat(options).ToArray());
    }

    /// <summary>Processes whose command line names this home and holds the given text.</summary>
    public List<int> Pids(string text)
    {
        List<int> pids = new List<int>();
        int self = Process.GetCurrentProcess().Id;
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(d), out pid) || pid == self) continue;
            try
            {
                string cmd = File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ');
                if (cmd.Contains(Dir) && cmd.Contains(text)) pids.Add(pid);
            }
            catch (IOException) { }
        }
        return pids;
    }

    public void Dispose()
    {
        foreach (int pid in Pids(""))
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The body of GET http://127.0.0.1:port/path, or null when nothing answers.</summary>
    public static string Get(int port, string path)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            req.Proxy = null; req.Timeout = 1500; req.KeepAlive = false;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch (WebException) { return null; }
    }

    public static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert(DateTime.UtcNow < end, "timed out waiting for " + what);
            Thread.Sleep(250);
        }
    }

    static void Assert(bool ok, string message)
    {
        if (!ok) throw new Xunit.Sdk.XunitException(message);
    }
}

sealed class Run
{
    public readonly Process Process;
    readonly StringBuilder output = new StringBuilder();

    public Run(Process p)
    {
        Process = p;
        p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public int ExitCode { get { return Process.ExitCode; } }
}
