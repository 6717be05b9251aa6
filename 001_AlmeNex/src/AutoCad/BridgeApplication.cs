/*
 * Starts the AutoCAD side of the bridge when the bundle loads and stops it again. Start builds the
 * pieces in order: it captures the main thread, creates a request queue that raises that thread,
 * hooks an idle handler that runs queued work through Answer, then opens a token-protected server
 * whose dispatch submits to the queue. Open also writes an announcement file with the port, token
 * and process id. Stop clears the fields that Start filled and hands every release step to
 * HostEdge.CleanUp.
 */
namespace AlmeNex.AutoCad
{
    using System;
    using System.Diagnostics;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.Runtime;
    using AlmeNex.Bridge;

    // The bundle's entry point. AutoCAD constructs it and calls Initialize at load.
    // The idle callback takes a waiting request and runs it; if starting fails, the
    // server still opens and answers every request with the cause.
    public sealed class BridgeApplication : IExtensionApplication
    {
        private readonly AlmeNex.Drawing.FaultLog faults = new AlmeNex.Drawing.FaultLog(null);

        private MainThread mainThread;
        private RequestQueue queue;
        private BridgeServer server;
        private string announcement;
        private EventHandler idle;

        public void Initialize()
        {
            // The fallback runs only when the first start reports failure and the fault log holds
            // a start cause. It opens a server whose dispatch never reaches the drawing and
            // returns the same refusal for each request.
            if (!AlmeNex.Drawing.HostEdge.Start(Start, Stop, faults) && faults.Start is { } cause)
            {
                AlmeNex.Drawing.HostEdge.Start(() => Open(request => Envelope.Error(cause.Refusal())), Stop, faults);
            }
        }

        public void Terminate() => Stop();

        private void Start()
        {
            MainThread thread = new MainThread();
            // Each field is set as soon as its part exists, so a later Stop can still find what
            // was created if a later step throws.
            mainThread = thread;
            thread.Capture();

            // Submitting work raises the captured thread, and the idle handler then drains the
            // queue on AutoCAD's main thread.
            RequestQueue waiting = new RequestQueue(thread.Raise);
            queue = waiting;
            idle = (sender, eventArgs) => AlmeNex.Drawing.HostEdge.Idle(
                () => thread.OnIdle(waiting, Answer), waiting, faults, thread.Settle);
            Application.Idle += idle;
            Application.DocumentManager.DocumentToBeDestroyed += DocumentIds.OnDocumentToBeDestroyed;

            // The server opens last, so every request that arrives already has a queue and an idle
            // handler to serve it.
            Open(request => waiting.Submit(request.Command, request.Params, request.TimeoutMs));
        }

        private void Open(Func<BridgeRequest, JsonObject> dispatch)
        {
            // A new token is made for each opening and is written only into the announcement, next
            // to the port.
            string token = Secrets.NewToken();
            BridgeServer channel = new BridgeServer(token, dispatch, null);
            server = channel;
            channel.Start();

            int pid;
            using (Process current = Process.GetCurrentProcess()) { pid = current.Id; }
            string directory = Announcement.DefaultDirectory();
            // The predicate is true only for other process ids that still run as acad. This
            // process's own id is always excluded.
            Announcement.RemoveStale(directory, "autocad", other => other != pid && Announcement.ProcessRuns(other, "acad"));
            JsonObject content = Announcement.Content("autocad", Host.ProductVersion(), pid, channel.Port, token, DateTime.UtcNow)
                .Set("bridgeVersion", "1.0.0");
            // The returned path is kept so that Stop can delete this announcement.
            announcement = Announcement.Write(directory, "autocad", pid, content);
        }

        private JsonObject Answer(string command, JsonObject parameters)
        {
            try
            {
                // A fresh Commands object, sharing the one fault log, is built for each request.
                return new Commands(faults).Run(command, parameters);
            }
            catch (BridgeException)
            {
                throw;
            }
            catch (System.Exception failure)
            {
                // Any failure that is not already a BridgeException reaches the caller as code
                // FAILED, with its message and trace.
                throw new BridgeException("FAILED", failure.Message, AlmeNex.Drawing.Fault.TraceOf(failure));
            }
        }

        // Detaches the state first, then releases each part in order.
        private void Stop()
        {
            EventHandler handler = idle;
            RequestQueue waiting = queue;
            BridgeServer channel = server;
            string file = announcement;
            MainThread thread = mainThread;
            idle = null;
            queue = null;
            server = null;
            announcement = null;
            mainThread = null;

            // The idle handler comes off first, so no queued work starts while the queue, server
            // and thread are released. The thread is disposed last.
            AlmeNex.Drawing.HostEdge.CleanUp(faults,
                () => { if (handler != null) Application.Idle -= handler; },
                () => Application.DocumentManager.DocumentToBeDestroyed -= DocumentIds.OnDocumentToBeDestroyed,
                () => waiting?.Close(),
                () => channel?.Stop(),
                () => { if (file != null) Announcement.TryDelete(file); },
                () => thread?.Dispose());
        }
    }
}
