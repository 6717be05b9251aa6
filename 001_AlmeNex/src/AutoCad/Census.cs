using System;
using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AlmeNex.AutoCad
{
    /// <summary>
    /// A tally of how many times each object and each hatch pattern appears in a
    /// drawing.
    /// </summary>
    internal sealed class Census
    {
        // Resolved once rather than on every entity we walk.
        private static readonly RXClass References = RXObject.GetClass(typeof(BlockReference));
        /// <summary>
        /// Looked up once, like References, so a per-entity type check compares against a cached
        /// class.
        /// </summary>
        private static readonly RXClass Hatches = RXObject.GetClass(typeof(Hatch));

        /// <summary>Placements in model space, by the blocks they expand to.</summary>
        internal Dictionary<ObjectId, int> Placed { get; } = new Dictionary<ObjectId, int>();

        /// <summary>Nested occurrences.</summary>
        internal Dictionary<ObjectId, int> Nested { get; } = new Dictionary<ObjectId, int>();

        /// <summary>Hatch patterns, counted by name.</summary>
        internal Dictionary<string, int> Patterns { get; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Entities per layer.</summary>
        internal Dictionary<ObjectId, int> OnLayer { get; } = new Dictionary<ObjectId, int>();

        /// <summary>
        /// One type entry per name: block definitions as objects, text styles as texts, dimension
        /// styles as dimensions; keyed by category and name, so equal names of two kinds stay apart.
        /// </summary>
        internal Dictionary<string, JsonObject> Types { get; } = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        /// <summary>One entry per layer, by name, with the number of entities on it.</summary>
        internal Dictionary<string, JsonObject> Layers { get; } = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        /// <summary>
        /// Arrays, by handle: inserts of an anonymous block that holds only inserts, as AutoCAD's
        /// associative arrays are kept.
        /// </summary>
        internal Dictionary<string, JsonObject> Arrays { get; } = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        internal Census(Transaction transaction, Database database)
        {
            Lookup find = new Lookup(database, transaction);
            Forms forms = new Forms(transaction, Commands.Units(database));
            HashSet<ObjectId> spaces = new HashSet<ObjectId>(find.Spaces.Select(s => s.Block));
            // A layout's overall viewport is no element, so no layer counts it.
            HashSet<ObjectId> overall = new HashSet<ObjectId>(find.Spaces.Select(s => s.OverallViewport));
            ObjectId model = find.Spaces[0].Block;

            BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            List<BlockTableRecord> definitions = new List<BlockTableRecord>();
            foreach (ObjectId id in blocks)
            {
                if (id.IsErased) continue;
                BlockTableRecord block = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                bool space = spaces.Contains(id);
                // Only what lies in model space is placed; what lies in a definition is nested.
                foreach (ObjectId member in block)
                {
                    if (member.IsErased || overall.Contains(member)) continue;
                    if (space)
                    {
                        Entity entity = (Entity)transaction.GetObject(member, OpenMode.ForRead);
                        Count(OnLayer, entity.LayerId);
                        if (member.ObjectClass.IsDerivedFrom(Hatches)) Count(Patterns, ((Hatch)entity).PatternName);
                        if (member.ObjectClass.IsDerivedFrom(References) && !(entity is Table))
                        {
                            BlockReference reference = (BlockReference)entity;
                            if (id == model) Count(Placed, reference.BlockTableRecord);
                            Array(reference, transaction);
                        }
                    }
                    else if (member.ObjectClass.IsDerivedFrom(References))
                    {
                        Count(Nested, ((BlockReference)transaction.GetObject(member, OpenMode.ForRead)).BlockTableRecord);
                    }
                }
                // Layout blocks, anonymous blocks and external references are no types to place.
                if (!space && !block.IsLayout && !block.IsAnonymous && !block.IsFromExternalReference) definitions.Add(block);
            }

            foreach (BlockTableRecord block in definitions)
            {
                List<object> tags = new List<object>();
                foreach (ObjectId member in block)
                    if (!member.IsErased && transaction.GetObject(member, OpenMode.ForRead) is AttributeDefinition attribute) tags.Add(attribute.Tag);
                Placed.TryGetValue(block.ObjectId, out int placed);
                Nested.TryGetValue(block.ObjectId, out int nested);
                Type("object", block, false).Set("count", placed).Set("nested", nested).Set("attributes", tags);
            }
            Styles(transaction, database.TextStyleTableId, "text", database.Textstyle);
            Styles(transaction, database.DimStyleTableId, "dimension", database.Dimstyle);

            LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in layers)
            {
                if (id.IsErased) continue;
                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                OnLayer.TryGetValue(id, out int count);
                Layers[layer.Name] = forms.LayerInfo(layer, database.Clayer, count);
            }
        }

        private void Styles(Transaction transaction, ObjectId tableId, string category, ObjectId current)
        {
            foreach (ObjectId id in (SymbolTable)transaction.GetObject(tableId, OpenMode.ForRead))
            {
                if (id.IsErased) continue;
                Type(category, (SymbolTableRecord)transaction.GetObject(id, OpenMode.ForRead), id == current);
            }
        }

        private JsonObject Type(string category, SymbolTableRecord record, bool isDefault)
        {
            JsonObject entry = new JsonObject()
                .Set("id", Handles.Of(record.ObjectId))
                .Set("category", category)
                .Set("nativeCategory", Kinds.Native(record.GetRXClass()))
                .Set("name", record.Name)
                .Set("isDefault", isDefault);
            Types[category + ":" + record.Name] = entry;
            return entry;
        }

        private void Array(BlockReference reference, Transaction transaction)
        {
            BlockTableRecord block = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            if (!block.IsAnonymous) return;
            List<ObjectId> items = new List<ObjectId>();
            foreach (ObjectId member in block)
            {
                if (member.IsErased) continue;
                if (!member.ObjectClass.IsDerivedFrom(References)) return;
                items.Add(member);
            }
            if (items.Count == 0) return;
            BlockReference first = (BlockReference)transaction.GetObject(items[0], OpenMode.ForRead);
            string id = Handles.Of(reference.ObjectId);
            Arrays[id] = new JsonObject()
                .Set("id", id)
                .Set("layer", reference.Layer)
                .Set("items", items.Count)
                .Set("object", ((BlockTableRecord)transaction.GetObject(first.BlockTableRecord, OpenMode.ForRead)).Name);
        }

        /// <summary>
        /// Adds one to the tally for key, starting it at one the first time it is seen.
        /// </summary>
        private static void Count<T>(Dictionary<T, int> counts, T key)
        {
            // TryGetValue with one write avoids a second lookup; a missing key leaves seen at
            // zero, so both branches give the same count.
            counts[key] = counts.TryGetValue(key, out int seen) ? seen + 1 : 1;
        }
    }
}
