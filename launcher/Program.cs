/*
 * Runs a bundled Node connector either as a one-shot starter or as a single-instance supervisor
 * with a tray icon. Without the supervise argument, Main starts the connector only when the health
 * check fails, and can open the admin page afterwards. In supervisor mode, a per-port mutex allows
 * one instance. A background thread runs SuperviseLoop while the calling thread pumps tray
 * messages, and the two share the child process under ChildLock, the volatile exiting flag and a
 * stop-flag file. RequestStop asks the connector to exit over HTTP, writes the flag, kills the
 * process trees and ends the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program {
    /// <summary>
    /// Serializes log rotation and appends coming from the tray thread and the supervise thread.
    /// </summary>
    static readonly object LogLock = new object();
    /// <summary>
    /// Guards child, which the supervise thread assigns and KillChild clears from either thread.
    /// </summary>
    static readonly object ChildLock = new object();
    static Process child = null;
    /// <summary>
    /// RequestStop sets this on the UI thread and the loop thread polls it without a lock, so it is
    /// volatile.
    /// </summary>
    static volatile bool exiting = false;
    static NotifyIcon tray = null;
    /// <summary>
    /// Both stay empty until Supervise fills them; InferInstallDir returns "" while stopFlag is
    /// empty.
    /// </summary>
    static string stopFlag = "";
    static string logFile = "";

    [STAThread]
    static void Main(string[] args) {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        bool open = false;
        bool supervisor = false;
        int port = 4098;
        // Arguments can come in any order, and a later in-range number overrides an earlier one:
        // "open 5000 6000" gives port 6000 and open=true, while 70000 is ignored.
        foreach (string a in args) {
            if (string.Equals(a, "open", StringComparison.OrdinalIgnoreCase)) { open = true; continue; }
            if (string.Equals(a, "supervise", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "supervisor", StringComparison.OrdinalIgnoreCase)) { supervisor = true; continue; }
            int v;
            if (int.TryParse(a, out v) && v > 0 && v < 65536) port = v;
        }

        if (supervisor) {
            Supervise(dir, port, open);
            return;
        }

        // A port in data\config.json or data\port.txt takes precedence over the argument.
        port = ResolvePort(dir, port);
        // The start error and the process handle are discarded, so this path never watches or
        // restarts the connector.
        if (!IsConnectorUp(port)) { string err; StartNode(dir, out err); }
        if (open) {
            // Waits up to 60 × 250 ms plus each check's 1.5 s timeout, then opens the page even if
            // the connector never answered.
            for (int i = 0; i < 60; i++) {
                if (IsConnectorUp(port)) break;
                Thread.Sleep(250);
            }
            OpenAdmin(port);
        }
    }

    static void Supervise(string dir, int fallbackPort, bool open) {
        int port = ResolvePort(dir, fallbackPort);
        // Resolves to dir\data\logs\launcher.log; Log creates the folder.
        logFile = Path.Combine(Path.Combine(dir, "data"), "logs" + Path.DirectorySeparatorChar + "launcher.log");
        stopFlag = Path.Combine(Path.Combine(dir, "data"), "stop.flag");
        // The name includes the port, so supervisors for different ports can run side by side
        // within the session.
        string mutexName = "Local\\MonsterCodeSupervisor_" + port;
        bool created = false;
        // The using block keeps the mutex alive for the whole supervised run; created is false
        // when another process already holds the name.
        using (Mutex once = new Mutex(true, mutexName, out created)) {
            Log(logFile, "supervisor start pid=" + Process.GetCurrentProcess().Id + " port=" + port + " dir=" + dir + " open=" + open);
            if (!created) {
                Log(logFile, "another supervisor already running for port " + port + ", open page if requested");
                try { if (SystemInformation.UserInteractive) MessageBox.Show("检测到另一个怪兽CODE 实例已在运行（端口 " + port + "）。\n\n如果刚安装/升级到新目录，请在系统托盘退出旧版实例后再重新打开，否则新版不会自动启动。", "怪兽CODE", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                if (open) OpenAdmin(port);
                return;
            }
            // Removes a stale flag so an earlier stop request does not end this run on its first
            // pass.
            try { if (File.Exists(stopFlag)) File.Delete(stopFlag); } catch { }
            tray = BuildTray(port);
            // With a tray, the loop runs on a background thread and this thread blocks in
            // Application.Run until ExitTray. Without a tray, the loop runs here and returns only
            // on exiting or the stop flag.
            if (tray != null) {
                // IsBackground lets the process end once Application.Run returns, even if the loop
                // is sleeping.
                new Thread(delegate() { SuperviseLoop(dir, port, open); }) { IsBackground = true }.Start();
                Application.Run();
                try { if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; } } catch { }
                // Deletes the flag that RequestStop wrote, so the next launch is not stopped
                // immediately.
                try { if (!string.IsNullOrEmpty(stopFlag) && File.Exists(stopFlag)) File.Delete(stopFlag); } catch { }
            } else {
                SuperviseLoop(dir, port, open);
            }
        }
    }

    /// <summary>
    /// Tries the embedded "app.ico" resource at small-icon size, then the executable's associated
    /// icon, then the system default, so it never returns null.
    /// </summary>
    static Icon LoadTrayIcon() {
        try {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("app.ico")) {
                if (s != null) {
                    Size sz = SystemInformation.SmallIconSize;
                    return new Icon(s, sz.Width, sz.Height);
                }
            }
        } catch { }
        try {
            Icon exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (exeIcon != null) return exeIcon;
        } catch { }
        return SystemIcons.Application;
    }

    /// <summary>
    /// Any failure returns null, which makes Supervise run the loop without a tray.
    /// </summary>
    static NotifyIcon BuildTray(int port) {
        try {
            NotifyIcon ni = new NotifyIcon();
            ni.Icon = LoadTrayIcon();
            ni.Text = "怪兽CODE 运行中";
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开管理页", null, delegate(object s, EventArgs e) { OpenAdmin(port); });
            menu.Items.Add(new ToolStripSeparator());
            // Runs RequestStop on the UI thread, which blocks it for 1.5 s plus any HTTP timeout.
            menu.Items.Add("退出怪兽CODE", null, delegate(object s, EventArgs e) { RequestStop("tray", port); });
            ni.ContextMenuStrip = menu;
            ni.DoubleClick += delegate(object s, EventArgs e) { OpenAdmin(port); };
            ni.Visible = true;
            return ni;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// monFail counts consecutive 2 s passes with a live child but a closed port. startFail counts
    /// failed starts within a 10-minute window and picks the back-off delay.
    /// </summary>
    static void SuperviseLoop(string dir, int port, bool open) {
        int monFail = 0;
        int startFail = 0;
        bool opened = false;
        DateTime startFailWindowStart = DateTime.UtcNow;
        while (true) {
            // Checked first so a tray stop ends the loop before another health check or restart.
            if (exiting) { KillChild(); return; }
            // The flag is checked on every pass, so creating the file ends the supervisor even
            // when exiting was never set.
            if (File.Exists(stopFlag)) {
                Log(logFile, "stop flag detected, exit supervisor");
                KillChild();
                try { File.Delete(stopFlag); } catch { }
                ExitTray();
                return;
            }
            if (IsConnectorUp(port)) {
                monFail = 0;
                startFail = 0;
                if (open && !opened) { opened = true; OpenAdmin(port); }
                Thread.Sleep(2000);
                continue;
            }
            Process local;
            lock (ChildLock) { local = child; }
            // With the child alive, an open port is treated as busy and waited on indefinitely.
            // Only 15 consecutive closed-port passes (about 30 s) trigger the graceful exit and
            // kill. A missing or exited child goes straight to a new start.
            if (local != null && !local.HasExited) {
                    // 子进程仍在运行但管理接口无响应：端口仍开放时继续等待；
                    // 端口连续约 30 秒关闭时，先请求优雅退出，再强制结束并重启。
                    if (IsPortOpen(port)) { monFail = 0; Thread.Sleep(2000); continue; }
                    monFail++;
                    if (monFail < 15) { Thread.Sleep(2000); continue; }
                    Log(logFile, "connector unresponsive for ~30s (port closed), graceful exit then restart (pid=" + local.Id + ")");
                    // Gives the connector 1.2 s to shut down on its own before taskkill.
                    RequestConnectorExit(port);
                    Thread.Sleep(1200);
                    KillChild();
                    monFail = 0;
            }
            // Rechecked because the kill and wait steps above take seconds, during which a stop
            // may arrive.
            if (exiting) { KillChild(); return; }
            // The earlier child has exited or been killed; its handle is released before the restart.
            if (local != null) local.Dispose();
            string err;
            Process p = StartNode(dir, out err);
            lock (ChildLock) { child = p; }
            // If a stop arrived while starting, the new process is killed here directly so it
            // cannot outlive the supervisor.
            if (exiting) { if (p != null) KillProcessTree(p); lock (ChildLock) { child = null; } return; }
            // A missing file or a Process.Start exception waits 60 s. startFail still rises, which
            // lengthens later back-offs.
            if (p == null) {
                startFail++;
                Log(logFile, "start node failed: " + err + " (failures=" + startFail + ")");
                Thread.Sleep(60000);
                continue;
            }
            Log(logFile, "started connector pid=" + p.Id);
            bool gotUp = false;
            // Polls for up to 40 × 500 ms = 20 s, and stops early if node exits.
            for (int i = 0; i < 40; i++) {
                Thread.Sleep(500);
                if (IsConnectorUp(port)) { gotUp = true; break; }
                if (p.HasExited) break;
            }
            // The started process stays in child. On the next pass, a still-running child goes
            // through the wait-or-kill path instead of being started twice.
            if (gotUp) {
                Log(logFile, "connector up (pid=" + p.Id + ")");
                startFail = 0;
            } else {
                // 20s 内管理端口无响应：可能端口被其他程序占用，或启动失败。
                if (IsPortOpen(port) && !IsConnectorUp(port)) {
                    Log(logFile, "端口 " + port + " 被其他程序占用（非怪兽CODE连接器），请关闭占用程序或修改端口");
                }
                // After 10 minutes the window restarts with startFail at 1. Delays are 3 s for
                // failure 1, 10 s for failures 2–4, 30 s for 5–9 and 300 s from 10 onward.
                startFail++;
                TimeSpan since = DateTime.UtcNow - startFailWindowStart;
                if (since.TotalMinutes > 10) { startFail = 1; startFailWindowStart = DateTime.UtcNow; }
                int waitMs = 3000;
                if (startFail >= 10) waitMs = 300000;
                else if (startFail >= 5) waitMs = 30000;
                else if (startFail >= 2) waitMs = 10000;
                Log(logFile, "connector not up after start, retry in " + (waitMs / 1000) + "s (failures=" + startFail + ")");
                Thread.Sleep(waitMs);
            }
        }
    }

    /// <summary>
    /// Setting exiting first keeps the loop from restarting the connector while it is being
    /// stopped. The finally block ends the tray loop even if a step throws.
    /// </summary>
    static void RequestStop(string reason, int port) {
        exiting = true;
        try {
            Log(logFile, "stop requested (" + reason + "), graceful connector exit");
            // 先让 connector 走优雅退出流程，再由 supervisor 硬杀兜底
            RequestConnectorExit(port);
            Thread.Sleep(1500);
            try {
                if (!string.IsNullOrEmpty(stopFlag)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(stopFlag));
                    // SuperviseLoop checks only that the file exists; the timestamp and reason are
                    // informational.
                    File.WriteAllText(stopFlag, "{\"ts\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",\"reason\":\"" + reason + "\"}", new UTF8Encoding(false));
                }
            } catch { }
            KillChild();
            // Also catches connector processes that were never tracked as child, such as ones left
            // by the plain start path.
            KillConnectorUnder(InferInstallDir());
        } finally { ExitTray(); }
    }

    /// <summary>
    /// POSTs {"confirm":true} with an Origin of the same local address and 2.5 s timeouts, then
    /// reads and discards the reply. Errors are ignored because callers follow up with a hard kill.
    /// </summary>
    static void RequestConnectorExit(int port) {
        try {
            string url = "http://127.0.0.1:" + port + "/admin/api/exit";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers["Origin"] = "http://127.0.0.1:" + port;
            req.Timeout = 2500;
            req.ReadWriteTimeout = 2500;
            byte[] body = Encoding.UTF8.GetBytes("{\"confirm\":true}");
            req.ContentLength = body.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) rd.ReadToEnd();
        } catch { }
    }

    /// <summary>
    /// Hides the icon, then ends the message loop, so Application.Run in Supervise returns.
    /// </summary>
    static void ExitTray() {
        try { if (tray != null) tray.Visible = false; } catch { }
        try { Application.Exit(); } catch { }
    }

    /// <summary>
    /// child is cleared even when the kill throws, so a later pass starts fresh.
    /// </summary>
    static void KillChild() {
        lock (ChildLock) {
            try {
                if (child != null && !child.HasExited) KillProcessTree(child);
            } catch { }
            child = null;
        }
    }

    /// <summary>
    /// taskkill /T /F ends the whole tree, including processes node spawned, and is given 5 s. If
    /// taskkill cannot start, only the process itself is killed.
    /// </summary>
    static void KillProcessTree(Process p) {
        if (p == null) return;
        try {
            ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            using (Process tk = Process.Start(psi)) { if (tk != null) tk.WaitForExit(5000); }
        } catch {
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
    }

    /// <summary>
    /// A bare TCP connect capped at 800 ms; it tells "something is listening" apart from "the
    /// connector answers".
    /// </summary>
    static bool IsPortOpen(int port) {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(800)) return false;
                c.EndConnect(ar);
                return true;
            }
        } catch { return false; }
    }

    /// <summary>
    /// stopFlag is dir\data\stop.flag, so two parent steps give dir: C:\App\data\stop.flag →
    /// C:\App\data → C:\App.
    /// </summary>
    static string InferInstallDir() {
        try {
            if (string.IsNullOrEmpty(stopFlag)) return "";
            string dir = Path.GetDirectoryName(stopFlag);
            return string.IsNullOrEmpty(dir) ? "" : (Path.GetDirectoryName(dir) ?? "");
        } catch { return ""; }
    }

    static void KillConnectorUnder(string dir) {
        if (string.IsNullOrEmpty(dir)) return;
        try {
            // The trailing separator keeps the prefix test from matching sibling folders such as
            // C:\App2.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int selfPid = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses()) {
                try {
                    if (p.Id == selfPid) continue;
                    string name = ""; try { name = (p.ProcessName ?? "").ToLowerInvariant(); } catch { }
                    if (name != "node" && name != "opencode" && name != "launcher") continue;
                    string fn = null;
                    // MainModule can throw for processes this one cannot inspect; fn then stays
                    // null and the process is skipped.
                    try { fn = p.MainModule.FileName; } catch { }
                    if (fn != null && fn.StartsWith(root, StringComparison.OrdinalIgnoreCase)) KillProcessTree(p);
                } catch { }
            }
        } catch { }
    }

    static void OpenAdmin(int port) {
        // Shell execute hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo("http://127.0.0.1:" + port + "/") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Order is a top-level port in config.json, then port.txt, then the fallback. Out-of-range
    /// values fall through, and any exception returns the fallback.
    /// </summary>
    static int ResolvePort(string dir, int fallback) {
        try {
            string cfgFile = Path.Combine(Path.Combine(dir, "data"), "config.json");
            if (File.Exists(cfgFile)) {
                int p = TopLevelInt(File.ReadAllText(cfgFile, Encoding.UTF8), "port");
                if (p > 0 && p < 65536) return p;
            }
            string portFile = Path.Combine(Path.Combine(dir, "data"), "port.txt");
            if (File.Exists(portFile)) {
                int q; if (int.TryParse(File.ReadAllText(portFile, Encoding.UTF8).Trim(), out q) && q > 0 && q < 65536) return q;
            }
        } catch { }
        return fallback;
    }

    // 仅读取 JSON 顶层的整数字段（跳过字符串内部与嵌套对象），如 {"port":4098,...}
    static int TopLevelInt(string json, string key) {
        // depth counts braces outside strings, so depth 1 is the root object. In
        // {"a":{"port":1},"port":4098}, the inner port at depth 2 is skipped and 4098 is returned.
        int depth = 0; bool inStr = false; bool esc = false;
        for (int i = 0; i < json.Length; i++) {
            char ch = json[i];
            if (inStr) {
                if (esc) esc = false;
                else if (ch == '\\') esc = true;
                else if (ch == '"') inStr = false;
                continue;
            }
            if (ch == '"') {
                int end = i + 1; StringBuilder sb = new StringBuilder();
                // Reads the quoted text into sb, skipping each backslash together with the
                // character after it.
                while (end < json.Length && json[end] != '"') { if (json[end] == '\\') { end += 2; continue; } sb.Append(json[end]); end++; }
                if (end < json.Length && depth == 1 && sb.ToString() == key) {
                    int pos = end + 1;
                    while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\t' || json[pos] == '\r' || json[pos] == '\n' || json[pos] == ':')) pos++;
                    int n = 0; bool any = false;
                    while (pos < json.Length && json[pos] >= '0' && json[pos] <= '9') { n = n * 10 + (json[pos] - '0'); any = true; pos++; }
                    if (any) return n;
                }
                // Jumps to the closing quote; the loop's i++ then moves past it.
                i = end; continue;
            }
            if (ch == '{') depth++; else if (ch == '}') depth--;
        }
        // -1 means not found, which ResolvePort's range check rejects.
        return -1;
    }

    static Process StartNode(string dir, out string err) {
        err = "";
        try {
            string nodeExe = Path.Combine(dir, "node.exe");
            string script = Path.Combine(dir, "wx-connector.cjs");
            if (!File.Exists(nodeExe)) { err = "missing node.exe"; return null; }
            if (!File.Exists(script)) { err = "missing wx-connector.cjs"; return null; }
            // The script path is quoted so install folders with spaces work; the working directory
            // is the install folder.
            ProcessStartInfo psi = new ProcessStartInfo(nodeExe, "\"" + script + "\"");
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            return Process.Start(psi);
        } catch (Exception ex) {
            err = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// When the file exceeds 5 MiB, it is renamed to .1, replacing any earlier backup, so at most
    /// one old log is kept. Every failure is swallowed so logging cannot halt supervision.
    /// </summary>
    static void Log(string file, string msg) {
        try {
            lock (LogLock) {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                try {
                    FileInfo fi = new FileInfo(file);
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024) {
                        string bak = file + ".1";
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(file, bak);
                    }
                } catch { }
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine;
                File.AppendAllText(file, line, new UTF8Encoding(false));
            }
        } catch { }
    }

    // 健康检查要求响应中同时含有 "pub"/"mid"/"name" 字段；若本机 machine.json
    // 中能读到 mid，且响应中的 mid 非空，则两者必须一致，否则视为其他程序占用端口。
    static bool IsConnectorUp(int port) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/wx/info");
            // Proxy is null so loopback requests bypass any system proxy. A non-success status or
            // a 1.5 s timeout throws and yields false.
            req.Timeout = 1500; req.ReadWriteTimeout = 1500; req.Proxy = null; req.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                string body = sr.ReadToEnd();
                // These are plain substring checks on the body, not parsed fields.
                if (!body.Contains("\"pub\"") || !body.Contains("\"mid\"") || !body.Contains("\"name\"")) return false;
                string expected = ReadMyMid();
                if (!string.IsNullOrEmpty(expected)) {
                    string got = JsonStringField(body, "mid");
                    if (!string.IsNullOrEmpty(got) && got != expected) return false;
                }
                return true;
            }
        } catch { return false; }
    }

    // 读取 %APPDATA%\怪兽CODE\machine.json 中的 mid。
    static string ReadMyMid() {
        try {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "怪兽CODE" + Path.DirectorySeparatorChar + "machine.json");
            // A missing file returns "", which turns off the mid comparison in IsConnectorUp.
            if (!File.Exists(p)) return "";
            return JsonStringField(File.ReadAllText(p, Encoding.UTF8), "mid");
        } catch { return ""; }
    }

    static string JsonStringField(string json, string key) {
        try {
            // Finds the first occurrence of the key anywhere, ignoring nesting, then returns the
            // text between the next two quotes: {"mid":"abc"} gives "abc".
            int ki = json.IndexOf("\"" + key + "\"");
            if (ki < 0) return "";
            int c = json.IndexOf(':', ki);
            if (c < 0) return "";
            int q1 = json.IndexOf('"', c + 1);
            if (q1 < 0) return "";
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return "";
            return json.Substring(q1 + 1, q2 - q1 - 1);
        } catch { return ""; }
    }

    static bool IsUp(string url) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 1000;
            req.ReadWriteTimeout = 1000;
            req.Proxy = null;
            req.KeepAlive = false;
            // True for any response GetResponse accepts; error statuses, 1 s timeouts and
            // connection failures give false.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { return true; }
        } catch { return false; }
    }
}
