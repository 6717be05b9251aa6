// Stand-in for the Revit program (not the real Revit): plays the host's part for the add-in.
using System;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn
{
    /// <summary>
    /// Opens a new project, creates the add-in and starts it on the API thread, runs what is raised
    /// there until told to stop, then shuts the add-in down.
    /// </summary>
    public sealed partial class Host
    {
        private readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        private readonly ManualResetEventSlim started = new ManualResetEventSlim();

        public UIApplication Application { get; private set; }

        /// <summary>Runs the host on the calling thread, which becomes the API thread, until Stop.</summary>
        public void Run()
        {
            var application = new Autodesk.Revit.ApplicationServices.Application();
            Application = new UIApplication(application);
            Application.Enter();
            Application.Open(application.NewProjectDocument(UnitSystem.Metric));
            var controlled = new UIControlledApplication(application);
            var addin = new AlmeNex.Revit.BridgeApplication();
            addin.OnStartup(controlled);
            started.Set();
            while (!stop.IsSet)
            {
                try { Application.RunNext(TimeSpan.FromMilliseconds(100)); }
                catch (Exception error) { Console.Error.WriteLine(error); }
            }
            addin.OnShutdown(controlled);
        }

        /// <summary>Waits until the add-in has started.</summary>
        public bool WaitStarted(TimeSpan timeout) => started.Wait(timeout);

        public void Stop() => stop.Set();

        /// <summary>Runs the work on the API thread and hands back its answer.</summary>
        public T Invoke<T>(Func<UIApplication, T> work)
        {
            T result = default;
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Application.Posted.Add(() =>
                {
                    try { result = work(Application); }
                    catch (Exception error) { failure = error; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) throw new InvalidOperationException(failure.Message, failure);
            return result;
        }
    }
}
