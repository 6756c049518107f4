/*
 * Stand-in for the bundled Windows node.exe, which can't be had here. Mono runs this managed
 * node.exe when the launcher starts it; it replaces itself with the machine's own `node` through
 * execvp, so the process id the launcher holds (and kills) is node's.
 */
using System;
using System.Runtime.InteropServices;

static class Node {
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args) {
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node.exe: cannot run node (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
