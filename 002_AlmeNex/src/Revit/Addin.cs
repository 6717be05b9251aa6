using System;
using Autodesk.Revit.UI;
using AlmeNex.Bridge;

namespace AlmeNex.Revit
{
    /// <summary>Boots the bridge when Revit starts and closes it when Revit exits (`Client.md` § All products (a)).</summary>
    public sealed class BridgeApplication : IExternalApplication
    {
        private const string Product = "revit";

        private ExternalEvent externalEvent;
        private RequestQueue queue;
        private BridgeServer server;
        private string announcement;

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                var bridgeEvent = new BridgeEventHandler();

                // Created on the API thread; from here on only these members touch Revit.
                externalEvent = ExternalEvent.Create(bridgeEvent);
                var raised = externalEvent;
                // The queue raises the event through a local copy, so it still holds the event
                // after Stop clears the field.
                queue = new RequestQueue(() => Outcome(raised.Raise()));
                bridgeEvent.Queue = queue;

                var token = Secrets.NewToken();
                var submit = queue;
                // Every request reaches Revit only through the queue; the server itself never
                // touches the API.
                server = new BridgeServer(token, request => submit.Submit(request.Command, request.Params, request.TimeoutMs), null);
                server.Start();

                int pid;
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    pid = process.Id;
                }
                var directory = Announcement.DefaultDirectory();
                // Removes notes from other Revit processes but leaves this process's own note in
                // place.
                Announcement.RemoveStale(directory, Product, other => other != pid && Announcement.ProcessRuns(other, "Revit"));
                var content = Announcement.Content(
                    Product, application.ControlledApplication.VersionNumber, pid, server.Port, token,
                    DateTime.UtcNow);
                announcement = Announcement.Write(directory, Product, pid, content);
            }
            catch (Exception)
            {
                // Any startup failure tears down whatever was already built; startup still reports
                // success.
                Stop(); // Revit itself keeps working though the bridge is unavailable (`Client.md` Errors).
            }
            // Succeeded is returned even after a failure, so Revit loads normally.
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            Stop();
            return Result.Succeeded;
        }

        private void Stop()
        {
            // Each step is guarded on its own, so one failure does not stop the rest of the
            // cleanup.
            try { queue?.Close(); } catch (Exception) { }
            try { server?.Stop(); } catch (Exception) { }
            // Only our own announcement; never the directory (`Client.md` Discovery).
            try { if (announcement != null) Announcement.TryDelete(announcement); } catch (Exception) { }
            // Disposed last, after the queue and server that raise it have been closed.
            try { externalEvent?.Dispose(); } catch (Exception) { }
            queue = null;
            server = null;
            announcement = null;
            externalEvent = null;
        }

        private static RaiseOutcome Outcome(ExternalEventRequest request)
        {
            switch (request)
            {
                case ExternalEventRequest.Accepted: return RaiseOutcome.Accepted;
                case ExternalEventRequest.Pending: return RaiseOutcome.Pending;
                // Only Accepted and Pending count as delivered.
                default: return RaiseOutcome.Failed; // Denied, TimedOut, and anything unknown.
            }
        }
    }

    /// <summary>The Revit API thread: drains the queue, runs commands, completes requests.</summary>
    internal sealed class BridgeEventHandler : IExternalEventHandler
    {
        internal RequestQueue Queue { get; set; }

        public void Execute(UIApplication application)
        {
            try
            {
                // A fresh command set per request, on this thread only.
                Queue?.Drain((command, parameters) => new Commands(application).Run(command, parameters));
            }
            catch (Exception)
            {
                // Nothing escapes the API thread.
            }
        }

        public string GetName() => "AlmeNex";
    }
}
