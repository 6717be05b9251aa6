using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace AlmeNex.AutoCad
{
    /// <summary>
    /// The opaque DocumentId for a drawing.
    ///
    /// A Guid, taken here:
    /// - never repeats, so no two drawings share an id and entries keyed by it
    ///   cannot collide;
    /// - is stable for the life of the document, so every tool uses the same one.
    /// </summary>
    internal static class DocumentIds
    {
        /// <summary>
        /// Keyed by the document and its database pointers together, so one document yields one
        /// entry while both stay the same.
        /// </summary>
        private static readonly Dictionary<(IntPtr Session, IntPtr Database), string> Known =
            new Dictionary<(IntPtr Session, IntPtr Database), string>();

        private static (IntPtr, IntPtr) Key(Document document) =>
            (document.UnmanagedObject, document.Database.UnmanagedObject);

        /// <summary>
        /// The id for this drawing, created on first use.
        /// </summary>
        internal static string Of(Document document)
        {
            var key = Key(document);
            if (!Known.TryGetValue(key, out string id))
            {
                // A fresh Guid per key, so a reused pointer pair after Forget gets a new id rather
                // than an old one.
                id = Guid.NewGuid().ToString();
                Known[key] = id;
            }
            return id;
        }

        /// <summary>
        /// Drop every id recorded for this session, so the unmanaged key cannot
        /// outlive its document.
        /// </summary>
        internal static void Forget(Document document)
        {
            IntPtr session = document.UnmanagedObject;

            // Keys are copied out first because removing from a Dictionary while enumerating its
            // Keys throws.
            var stale = new List<(IntPtr, IntPtr)>();
            foreach (var key in Known.Keys)
            {
                // Matches on the document pointer alone, so entries under any database of this
                // document go too.
                if (key.Session == session)
                {
                    stale.Add(key);
                }
            }
            foreach (var key in stale)
            {
                Known.Remove(key);
            }
        }

        internal static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // A null document has no key to drop, so the event is ignored.
            if (e.Document != null)
            {
                Forget(e.Document);
            }
        }
    }
}
