// Stand-in for the Revit program (not the real Revit): the start.
using System;
using System.Threading;

namespace RevitStandIn
{
    public static partial class Program
    {
        public static int Main()
        {
            var host = new Host();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; host.Stop(); };
            // The end of standard input also ends the session.
            new Thread(() => { while (Console.In.ReadLine() != null) { } host.Stop(); }) { IsBackground = true }.Start();
            host.Run();
            return 0;
        }
    }
}
