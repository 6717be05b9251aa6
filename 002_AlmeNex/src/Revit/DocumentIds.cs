using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace AlmeNex.Revit
{
    // A per-process identifier for every model Document handle that reaches the host.
    // Two handles share an id exactly when they are equal; ids are issued on a
    // document's first sighting and kept for as long as the document stays open.
    internal static class DocumentIds
    {
        // The identifier for `document`, issued here on the document's first sighting.
        // Handles of closed documents are dropped first; the rest are matched by their
        // hash and their own Equals.
        internal static string Of(Document document)
        {
            // Closed handles are dropped before matching, so a closed document is never matched
            // and its handle is released. A new handle seen afterwards gets a fresh id.
            Known.RemoveAll(entry => !Alive(entry.Document));
            // The hash is a cheap first filter. Equals runs only on entries whose stored hash
            // matches.
            int hash = document.GetHashCode();
            foreach (Entry entry in Known)
            {
                if (entry.Hash == hash && entry.Document.Equals(document)) return entry.Id;
            }

            // A random GUID, so ids are unique within the process but differ on every run.
            string id = Guid.NewGuid().ToString();
            Known.Add(new Entry(document, hash, id));
            return id;
        }

        // A handle that answers with an ApplicationException denotes no open document.
        private static bool Alive(Document document)
        {
            try { return document.IsValidObject; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
        }

        // Per-process, so dies with the process. Entries release their handle on the
        // next call that sees it closed.
        private static readonly List<Entry> Known = new List<Entry>();

        private sealed class Entry
        {
            internal Entry(Document document, int hash, string id)
            {
                Document = document;
                Hash = hash;
                Id = id;
            }

            internal Document Document { get; }
            internal int Hash { get; }
            internal string Id { get; }
        }
    }
}
