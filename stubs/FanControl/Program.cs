// Stand-in, not the real program: the FanControl.exe that the updater updates and restarts, and its installer.
using System;
using System.Threading;

namespace FanControl
{
    class Program
    {
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "/SILENT") >= 0)
            {
                Console.WriteLine("FanControl installer stand-in: installed silently");
                return;
            }
            // On stderr: the updater redirects the stdout that it gives cmd and never reads it.
            Console.Error.WriteLine("FanControl stand-in running, started with: " + string.Join(" ", args));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
