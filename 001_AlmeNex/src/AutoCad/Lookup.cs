namespace AlmeNex.AutoCad
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using AlmeNex.Bridge;

    /// <summary>
    /// What a client names in a drawing, by handle or by name, read in one transaction. A name that
    /// is not there is NOT_FOUND with the names that would have worked.
    /// </summary>
    internal sealed class Lookup
    {
        private const int Shown = 25;

        private readonly Database database;
        private readonly Transaction transaction;
        private List<Space> spaces;

        internal Lookup(Database database, Transaction transaction)
        {
            this.database = database;
            this.transaction = transaction;
        }

        /// <summary>Model space first, then the paper layouts in tab order; read once.</summary>
        internal List<Space> Spaces => spaces ?? (spaces = ReadSpaces());

        private List<Space> ReadSpaces()
        {
            DBDictionary dictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            List<Layout> layouts = new List<Layout>();
            foreach (DBDictionaryEntry entry in dictionary)
            {
                if (entry.Value.IsErased) continue;
                layouts.Add((Layout)transaction.GetObject(entry.Value, OpenMode.ForRead));
            }
            // Model sorts first whatever its tab order says.
            List<Layout> ordered = layouts.OrderBy(l => l.ModelType ? 0 : 1).ThenBy(l => l.TabOrder).ToList();
            List<Space> result = new List<Space>();
            foreach (Layout layout in ordered)
            {
                ObjectId overall = ObjectId.Null;
                if (!layout.ModelType)
                {
                    // The overall viewport comes first among a sheet's viewports.
                    ObjectIdCollection viewports = layout.GetViewports();
                    if (viewports.Count > 0) overall = viewports[0];
                }
                result.Add(new Space(layout.BlockTableRecordId, layout.ObjectId, layout.LayoutName, layout.ModelType, result.Count, overall));
            }
            return result;
        }

        /// <summary>The entity a handle text names, when it lies in a space; else null.</summary>
        internal Entity Element(string id)
        {
            if (!Handles.TryParse(id, out long value)) return null;
            if (!database.TryGetObjectId(new Handle(value), out ObjectId found) || found.IsErased) return null;
            // Entities inside block definitions or owned by an insert are no elements of their own.
            return transaction.GetObject(found, OpenMode.ForRead) is Entity entity && SpaceOfBlock(entity.OwnerId) != null
                ? entity : null;
        }

        internal Space SpaceOfBlock(ObjectId blockId) => Spaces.FirstOrDefault(s => s.Block == blockId);

        /// <summary>The space of that layout name, ignoring case as AutoCAD does.</summary>
        internal Space Layout(string name, string where)
        {
            Space space = Spaces.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (space != null) return space;
            throw BridgeException.NotFound(where + ": no view '" + name + "'", Spaces.Take(Shown).Select(s => s.Name));
        }

        internal LayerTableRecord Layer(string name, string where) =>
            (LayerTableRecord)Record(database.LayerTableId, "layer", name, where);

        internal LinetypeTableRecord Linetype(string name, string where) =>
            (LinetypeTableRecord)Record(database.LinetypeTableId, "linetype", name, where);

        private SymbolTableRecord Record(ObjectId tableId, string kind, string name, string where)
        {
            SymbolTable table = (SymbolTable)transaction.GetObject(tableId, OpenMode.ForRead);
            List<string> names = new List<string>();
            foreach (ObjectId id in table)
            {
                if (id.IsErased) continue;
                SymbolTableRecord record = (SymbolTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                // Table names ignore case in AutoCAD.
                if (string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase)) return record;
                names.Add(record.Name);
            }
            throw BridgeException.NotFound(where + ": no " + kind + " '" + name + "'",
                names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).Take(Shown));
        }

        /// <summary>A layer that came in with an external reference ("xref|layer").</summary>
        internal static bool FromXref(LayerTableRecord layer) => layer.IsDependent;
    }
}
