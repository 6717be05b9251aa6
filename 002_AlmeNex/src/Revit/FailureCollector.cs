/*
 * Sorts the failure messages Revit raises while committing a transaction into warning and error
 * text lists, deletes each warning, and asks for a rollback if any non-warning failure appears.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlmeNex.Revit
{
    /// <summary>
    /// Revit failure preprocessor that collects warnings and errors during
    /// transaction commit, rolling back on errors.
    /// </summary>
    internal sealed class FailureCollector : IFailuresPreprocessor
    {
        /// <summary>
        /// Never cleared here, so reusing one instance across commits keeps adding to the earlier
        /// text.
        /// </summary>
        internal List<string> Warnings { get; } = new List<string>();
        internal List<string> Errors { get; } = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool hasErrors = false;

            foreach (FailureMessageAccessor f in accessor.GetFailureMessages())
            {
                string desc = f.GetDescriptionText();
                // Any severity other than Warning is recorded as an error.
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    Warnings.Add(desc);
                    accessor.DeleteWarning(f);
                }
                else
                {
                    Errors.Add(desc);
                    hasErrors = true;
                }
            }

            // A single error rolls back the whole transaction; otherwise Continue lets the commit
            // go on with the warnings deleted.
            return hasErrors
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }
}
