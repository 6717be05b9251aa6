// Stand-in for Revit's worksharing state (not the real RevitAPI): in a workshared project, the
// elements another user holds and those the central model has changed since the last reload.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Elements another user has borrowed: element id to that user's name.</summary>
        internal Dictionary<long, string> Borrowed { get; } = new Dictionary<long, string>();

        /// <summary>Elements whose newer version waits in the central model.</summary>
        internal HashSet<long> ChangedInCentral { get; } = new HashSet<long>();
    }
}
