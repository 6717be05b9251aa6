namespace AlmeNex.AutoCad
{
    using System;
    using System.Threading;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using AlmeNex.Bridge;
    using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

    // AutoCAD's main thread, the one Initialize runs on. Other threads reach it only by posting to
    // its synchronization context: AutoCAD runs the post and, with nothing else waiting, raises Idle,
    // in which the waiting requests run.
    internal sealed class MainThread : IDisposable
    {
        private SynchronizationContext context;
        private int owner;

        // Called from Initialize, so the context taken is AutoCAD's own.
        internal void Capture()
        {
            context = SynchronizationContext.Current
                ?? throw new InvalidOperationException("AutoCAD's main thread has no synchronization context");
            owner = Environment.CurrentManagedThreadId;
        }

        // Any thread: asks the main thread for a turn. A failed post tells the queue to try again
        // with the next request.
        internal RaiseOutcome Raise()
        {
            SynchronizationContext target = context;
            if (target == null) return RaiseOutcome.Failed;
            try
            {
                target.Post(state => { }, null);
                return RaiseOutcome.Accepted;
            }
            catch (Exception)
            {
                return RaiseOutcome.Failed;
            }
        }

        // On the main thread, from Idle: every waiting request runs through answer.
        internal void OnIdle(RequestQueue queue, Func<string, JsonObject, JsonObject> answer)
        {
            if (context == null) return;
            if (Environment.CurrentManagedThreadId != owner)
                throw new InvalidOperationException("an idle turn came on a thread other than AutoCAD's main thread");
            queue.Drain(answer);
        }

        // After a fault in an idle turn: transactions the turn left open are ended (aborting what
        // they held), so the next turn starts on the drawing as it was.
        internal void Settle()
        {
            Document document = AcApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Autodesk.AutoCAD.DatabaseServices.TransactionManager transactions = document.Database.TransactionManager;
            for (Transaction open = transactions.TopTransaction; open != null; open = transactions.TopTransaction)
            {
                open.Dispose();
            }
        }

        public void Dispose()
        {
            context = null;
        }
    }
}
