// Stand-in for Windows' shutdown.exe: prints the restart it was asked for and restarts nothing.
using System;

namespace Shutdown {
    public static class Program {
        public static void Main(string[] args) {
            Console.WriteLine("shutdown " + string.Join(" ", args) + ": restart requested (stand-in, nothing restarted)");
        }
    }
}
