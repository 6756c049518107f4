/*
 * Chooses between a console install and the wizard: "--silent" plus a key sends the remaining
 * options to Installer.RunTest or Installer.Run and prints one result line, while any other
 * argument list opens MainForm. Failures exit with code 1; success returns with code 0.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OpenAssist
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the wizard's dialogs and clipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--silent")
            {
                string key = args[1], ws = null;

                string apiKey = "";

                int port = 4098;

                bool doTest = false, shortcut = true, autostart = true, noStart = false, noRegistry = false;

                // Options start after the key; unknown arguments are skipped, and an option
                // needing a value that comes last is ignored rather than rejected.
                for (int i = 2; i < args.Length; i++)
                {
                    if (args[i] == "--key" && i + 1 < args.Length)
                        apiKey = args[++i];
                    else if (args[i] == "--port" && i + 1 < args.Length)
                    {
                        int p;

                        // A port such as 0 or 70000 exits with code 1 before any install step
                        // runs.
                        if (!int.TryParse(args[++i], out p) || p < 1 || p > 65535)
                        {
                            Console.WriteLine("INSTALL FAIL 端口不合法（需 1-65535）");

                            Environment.Exit(1);
                        }

                        port = p;
                    }
                    else if (args[i] == "--workspace" && i + 1 < args.Length)
                        ws = args[++i];
                    else if (args[i] == "--test")
                        doTest = true;
                    else if (args[i] == "--no-shortcut")
                        shortcut = false;
                    else if (args[i] == "--no-autostart")
                        autostart = false;
                    else if (args[i] == "--no-start")
                        noStart = true;
                    else if (args[i] == "--no-registry")
                        noRegistry = true;
                }
                try
                {
                    if (doTest)
                    {
                        // Only the key and port reach the test, so the other parsed options have
                        // no effect in test mode.
                        Installer.RunTest(key, port);

                        Console.WriteLine("INSTALL TEST OK " + key);
                    }
                    else
                    {
                        // Arguments are positional, so the null and the inverted noStart flag must
                        // stay in the order Installer.Run expects.
                        Installer.Run(key, ws, apiKey, autostart, shortcut, port, null, !noStart, noRegistry);

                        Console.WriteLine("INSTALL OK " + key);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("INSTALL FAIL " + ex.Message);
                    Environment.Exit(1);
                }
                return;
            }
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
