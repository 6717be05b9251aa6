/*
 * Wraps each edit of a drawing in a write lock named for undo, then runs the work in a transaction
 * that is either aborted (a trial) or committed (kept). Callers open a scope, run Trial or Keep
 * inside it, and dispose the scope to release the lock and refresh the screen.
 */
namespace AlmeNex.AutoCad
{
    using System;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Runtime;
    using AlmeNex.Bridge;

    // Every change runs under a write lock carrying the global-command name and a named undo step.
    // A trial aborts its transaction and restores the database modified flag.
    internal sealed class ChangeScope : IDisposable
    {
        private const string GlobalCommand = "ALMENEX";

        private readonly Document document;
        private readonly DocumentLock documentLock;

        private ChangeScope(Document document, DocumentLock documentLock)
        {
            this.document = document;
            this.documentLock = documentLock;
        }

        internal static ChangeScope Open(Document document, string undoName)
        {
            DocumentLock held;
            try
            {
                // The final false asks AutoCAD not to prompt if the lock cannot be taken. A
                // refusal surfaces as an AutoCAD runtime exception.
                held = document.LockDocument(DocumentLockMode.Write, GlobalCommand, undoName, false);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception failure)
            {
                // A lock refusal becomes a BUSY error carrying AutoCAD's error status, and no
                // change is made.
                throw new BridgeException("BUSY",
                    string.Format("AutoCAD did not let AlmeNex change the drawing now ({0}); nothing happened",
                        failure.ErrorStatus), null);
            }
            return new ChangeScope(document, held);
        }

        internal T Trial<T>(Func<Transaction, T> work, Action takeBack)
        {
            // PushDbmod saves the modified flag so that PopDbmod can restore it, even though
            // objects were opened and touched.
            document.PushDbmod();
            try
            {
                try
                {
                    using (Transaction transaction = document.TransactionManager.StartTransaction())
                    {
                        // The transaction is aborted whether the work returns or throws, so a
                        // trial never commits.
                        try { return work(transaction); }
                        finally { transaction.Abort(); }
                    }
                }
                finally
                {
                    // takeBack runs after the transaction is gone, on success and on failure
                    // alike.
                    takeBack();
                }
            }
            finally
            {
                document.PopDbmod();
            }
        }

        internal T Keep<T>(Func<Transaction, T> work, Action takeBack)
        {
            T result;
            try
            {
                using (Transaction transaction = document.TransactionManager.StartTransaction())
                {
                    try { result = work(transaction); }
                    catch { transaction.Abort(); throw; }
                    document.TransactionManager.QueueForGraphicsFlush();
                    transaction.Commit();
                }
            }
            catch
            {
                // takeBack runs for any failure, including one from Commit, and the exception is
                // then rethrown.
                takeBack();
                throw;
            }
            // Graphics are flushed only after a successful commit, and the committed result is
            // returned.
            document.TransactionManager.FlushGraphics();
            return result;
        }

        public void Dispose()
        {
            // The lock is released before the screen update, so the redraw shows the committed
            // state.
            documentLock.Dispose();
            document.Editor.UpdateScreen();
        }
    }
}
