using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlmeNex.Bridge;
using AlmeNex.Drawing;

namespace AlmeNex.AutoCad
{
    /// <summary>
    /// Carries out a change set under one named undo entry: it is first tried and taken
    /// back, and unless it is a dry run, then carried out for real.
    ///
    /// Identity
    ///   The change set names the document it was made for; if AutoCAD is looking at a
    ///   different one, nothing is done and the refusal says what is in the way.
    ///   <see cref="DocumentIds"/>.
    ///
    /// Editing in progress
    ///   <see cref="Commands.RefuseEditing"/> refuses while the drawing is being edited.
    ///   A drawing that is open read-only is refused as well.
    /// </summary>
    internal sealed class Apply
    {
        private const int MaxUndoName = 200;

        /// <summary>
        /// This suffix is appended after the length cap, so a dry-run name can reach 207
        /// characters.
        /// </summary>
        private const string TrialSuffix = " (Test)";

        private readonly Document document;

        internal Apply(Document document)
        {
            this.document = document;
        }

        internal JsonObject Run(DrawingSet set)
        {
            // A change set without an expected document skips the identity check and applies to
            // whichever drawing is active.
            if (set.ExpectedDocument != null
                && set.ExpectedDocument != DocumentIds.Of(this.document))
            {
                throw new BridgeException("DOCUMENT_CHANGED",
                    "the active drawing in AutoCAD is '" + Commands.Title(this.document)
                        + "', not the one the change set was made for; nothing changed");
            }

            // All refusals come before the undo scope opens, so a refused request leaves no undo
            // entry.
            Commands.RefuseEditing(this.document);

            if (this.document.IsReadOnly)
            {
                throw new BridgeException("READ_ONLY", "the drawing '" + Commands.Title(this.document)
                    + "' is open read-only in AutoCAD");
            }

            // Line breaks become spaces so the undo entry's name stays on one line.
            string name = "AlmeNex: " + set.Summary.Replace('\r', ' ').Replace('\n', ' ');
            // Cutting to MaxUndoName - 1 characters and adding the ellipsis keeps the name at 200
            // characters at most; a 250-character summary yields 199 characters plus "…".
            if (name.Length > MaxUndoName) name = name.Substring(0, MaxUndoName - 1) + "…";

            // The change set is first tried in its own transaction and taken back, under
            // the same undo entry; a dry run stops there and returns the trial's result.
            using (ChangeScope scope = ChangeScope.Open(this.document, set.DryRun ? name + TrialSuffix : name))
            {
                // Held outside the delegate so the take-back runs only if the engine was actually
                // built.
                Engine trial = null;
                JsonObject result = scope.Trial(delegate(Transaction transaction)
                {
                    trial = new Engine(this.document, transaction, set);
                    return trial.Run(null, set.DryRun);
                }, delegate
                {
                    if (trial != null) trial.TakeBack();
                });

                // A dry run returns the trial's result, and nothing is kept.
                if (set.DryRun) return result;

                Engine real = null;
                return scope.Keep(delegate(Transaction transaction)
                {
                    real = new Engine(this.document, transaction, set);
                    return real.Run(name, true);
                }, delegate
                {
                    if (real != null) real.TakeBack();
                });
            }
        }
    }
}
