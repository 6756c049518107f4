/*
 * Installs the payload embedded as payload.zip (launcher.exe, node.exe, wx-connector.cjs) into
 * %LOCALAPPDATA%\怪兽CODE, writes data\config.json and the workspace folder, then adds the desktop
 * shortcut, the autostart value, the registry record and the supervisor start that the options ask
 * for. RunTest makes the same checks as Run and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace OpenAssist
{
    /// <summary>
    /// Check is the shared gate: Run calls it before anything else, so an empty key, a damaged
    /// payload or a busy port throws before any file, registry value or process is created.
    /// </summary>
    static class Installer
    {
        const string Product = "怪兽CODE";

        /// <summary>
        /// These are the entries Check requires and reads through; Run itself extracts every entry
        /// in the archive, whatever its name.
        /// </summary>
        static readonly string[] PayloadFiles = { "launcher.exe", "node.exe", "wx-connector.cjs" };

        public static void RunTest(string key, int port)
        {
            Check(key, port);
        }

        public static void Run(string key, string workspace, string apiKey, bool autostart, bool shortcut, int port, Action<string> log, bool start, bool noRegistry)
        {
            Check(key, port);

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product);
            Report(log, "解压安装包到 " + dir);
            // Existing files are overwritten, so running again over an install replaces its
            // payload in place.
            using (ZipArchive zip = OpenPayload())
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string target = Path.Combine(dir, e.FullName);
                    // ExtractToFile does not create folders, so each entry's parent folder,
                    // including nested ones, is made first.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
            }

            // A null or empty workspace falls back to the profile folder; with profile C:\Users\a
            // it becomes C:\Users\a\怪兽CODE工作区.
            if (string.IsNullOrEmpty(workspace))
                workspace = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Product + "工作区");
            // A relative path is resolved against the current directory, so config.json always
            // holds an absolute path.
            workspace = Path.GetFullPath(workspace);
            Directory.CreateDirectory(workspace);
            Report(log, "工作区 " + workspace);

            // The launcher's ResolvePort reads the top-level "port".
            string data = Path.Combine(dir, "data");
            Directory.CreateDirectory(data);
            Dictionary<string, object> config = new Dictionary<string, object>();
            // The port is stored as a number, so the serializer writes "port":4098 without quotes.
            config["port"] = port;
            config["key"] = key;
            // A null apiKey is written as an empty string, so the key is always present in the
            // file.
            config["apiKey"] = apiKey ?? "";
            config["workspace"] = workspace;
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // opening brace.
            File.WriteAllText(Path.Combine(data, "config.json"), new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
            Report(log, "写入配置（端口 " + port + "）");

            string launcher = Path.Combine(dir, "launcher.exe");
            if (shortcut)
            {
                // A command file needs no COM to create, unlike a .lnk shortcut.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                string link = Path.Combine(desktop, Product + ".cmd");
                // The empty quoted argument is start's window title; without it the quoted
                // launcher path would be taken as the title. /d runs the launcher from the install
                // folder.
                File.WriteAllText(link, "@echo off\r\nstart \"\" /d \"" + dir + "\" \"" + launcher + "\" open\r\n", Encoding.Default);
                Report(log, "创建桌面快捷方式 " + link);
            }
            if (autostart)
            {
                // CreateSubKey opens the key when it already exists; the value named 怪兽CODE runs
                // the launcher in supervise mode at each logon.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue(Product, "\"" + launcher + "\" supervise");
                Report(log, "设置开机自启");
            }
            if (!noRegistry)
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\" + Product))
                {
                    reg.SetValue("InstallDir", dir);
                    reg.SetValue("Port", port);
                }
                Report(log, "写入注册表");
            }
            if (start)
            {
                // Run does not wait for the supervisor, so the install can report completion while
                // it keeps running.
                Process.Start(new ProcessStartInfo(launcher, "supervise") { WorkingDirectory = dir, UseShellExecute = false });
                Report(log, "启动怪兽CODE");
            }
            Report(log, "安装完成");
        }

        static void Check(string key, int port)
        {
            // Whitespace alone also fails; Run does not trim, so surrounding spaces in a key that
            // passes are kept.
            if (string.IsNullOrWhiteSpace(key))
                throw new Exception("安装密钥不能为空");

            try
            {
                // Reading each required entry to its end forces it to decompress, so a corrupt
                // entry throws here. A missing entry makes GetEntry return null and Open throw,
                // and a missing resource throws in OpenPayload; all of these become the one
                // message below.
                using (ZipArchive zip = OpenPayload())
                {
                    foreach (string name in PayloadFiles)
                        using (Stream s = zip.GetEntry(name).Open())
                            s.CopyTo(Stream.Null);
                }
            }
            catch (Exception)
            {
                throw new Exception("安装包缺失或已损坏");
            }

            // A port outside 0 to 65535 throws from this constructor, before the try, and so is
            // not reported as busy.
            TcpListener probe = new TcpListener(IPAddress.Loopback, port);
            try
            {
                probe.Start();
            }
            catch (SocketException)
            {
                throw new Exception("端口 " + port + " 已被占用");
            }
            finally
            {
                probe.Stop();
            }
        }

        /// <summary>
        /// The caller disposes the archive; a missing resource gives a null stream and so throws.
        /// </summary>
        static ZipArchive OpenPayload()
        {
            // Each call opens a new resource stream, so Check and Run each read the archive from
            // its start.
            return new ZipArchive(typeof(Installer).Assembly.GetManifestResourceStream("payload.zip"), ZipArchiveMode.Read);
        }

        static void Report(Action<string> log, string line)
        {
            // With a null log, Run does its work and reports nothing.
            if (log != null)
                log(line);
        }
    }
}
