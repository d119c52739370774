using System;
using System.Runtime.InteropServices;
using Xunit.Runner.InProc.SystemConsole;

namespace GalnoNo.Tests
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            int rc = ConsoleRunner.Run(args).GetAwaiter().GetResult();
            // Mono 6.8 now and then aborts in its own shutdown while it stops the runner's timer
            // threads (SIGABRT after the summary). The result is known here, so the process ends
            // with it.
            Console.Out.Flush();
            try { _exit(rc); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            return rc;
        }

        [DllImport("libc")]
        static extern void _exit(int status);
    }
}
