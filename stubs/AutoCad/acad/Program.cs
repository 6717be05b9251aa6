// Stand-in for AutoCAD's program (not the real AutoCAD): it opens one new drawing as the metric
// template gives it, loads the plug-in on its main thread, and runs that thread's loop: what is
// posted to it, and the Idle event when nothing is waiting. Ctrl+C, SIGTERM or the end of
// standard input stops it; the plug-in is then terminated as AutoCAD does at exit.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AcadStandIn
{
    internal sealed class Services : HostApplicationServices
    {
        public override string releaseMarketVersion => "2025";
        public override string Product => "AutoCAD";
    }

    /// <summary>The main thread's queue: posts wait here until the loop runs them.</summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> posted = new BlockingCollection<(SendOrPostCallback, object)>();
        private volatile bool stopping;

        public override void Post(SendOrPostCallback callback, object state)
        {
            if (stopping) throw new InvalidOperationException("AutoCAD is closing");
            posted.Add((callback, state));
        }

        public override void Send(SendOrPostCallback callback, object state) =>
            throw new NotSupportedException("the stand-in AutoCAD takes posts only");

        internal void Stop()
        {
            stopping = true;
            posted.Add((null, null));
        }

        /// <summary>Runs what is posted; each time nothing is left waiting, Idle is raised once.</summary>
        internal void Run()
        {
            while (!stopping)
            {
                (SendOrPostCallback callback, object state) = posted.Take();
                callback?.Invoke(state);
                while (!stopping && posted.TryTake(out var next)) next.Item1?.Invoke(next.Item2);
                if (!stopping) Application.RaiseIdle();
            }
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            HostApplicationServices.Current = new Services();
            Template.Open("Drawing1.dwg");

            MainLoop loop = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            IExtensionApplication plugIn = new AlmeNex.AutoCad.BridgeApplication();
            plugIn.Initialize();
            Console.WriteLine("acad: Drawing1.dwg is open and the plug-in is loaded; Ctrl+C or end of input stops");

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; loop.Stop(); };
            // Being told to end (kill) closes AutoCAD the same way.
            using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; loop.Stop(); });
            loop.Post(state => { }, null);
            Thread input = new Thread(() => { while (Console.In.ReadLine() != null) { } loop.Stop(); }) { IsBackground = true };
            input.Start();
            loop.Run();

            plugIn.Terminate();
            Console.WriteLine("acad: closed");
            return 0;
        }
    }
}
