using System;
using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;
using Autodesk.Revit.DB;

namespace AlmeNex.Revit;

/// <summary>
/// Everything a client has to name, by a name or an id.
///
/// One answer per kind. When the name is not there, or is there more than
/// once, the message lists the candidates that would have worked, so a wrong
/// call is corrected by the reply and not by a second round.
/// </summary>
internal sealed class Lookup
{
    internal const int Shown = 25;

    private readonly Document document;

    internal Lookup(Document document)
    {
        this.document = document;
    }

    // === by id ==========================================================

    internal Element Element(string id)
    {
        // An empty or null id is never looked up, so a missing argument reads as "not found" and
        // not as a Revit error.
        if (string.IsNullOrEmpty(id)) return null;
        try
        {
            return document.GetElement(id);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    internal Element Required(string id, string where)
    {
        return Element(id)
            ?? throw BridgeException.NotFound(where + ": no element with the id '" + id + "'");
    }

    // === levels =========================================================

    internal List<Level> Levels()
    {
        return new FilteredElementCollector(document).OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.ProjectElevation)
            .ToList();
    }

    internal Level Level(string idOrName, string where)
    {
        // An id wins over a name, so a level whose name happens to look like an id is still
        // reached by its real id first.
        if (Element(idOrName) is Level byId) return byId;
        var all = Levels();
        var matches = all.Where(l => l.Name == idOrName).ToList();
        if (matches.Count == 1) return matches[0];

        // A name used twice is refused rather than picked, and the reply lists up to 25 level
        // names, in elevation order.
        throw BridgeException.NotFound(matches.Count == 0
            ? where + ": no level '" + idOrName + "'"
            : string.Format("{0}: {1} levels are named '{2}'", where, matches.Count, idOrName),
            all.Take(Shown).Select(l => l.Name));
    }

    // === views ==========================================================

    /// <summary>
    /// Views a client can use: no template, and none of the browser,
    /// internal or undefined views Revit keeps for itself.
    /// </summary>
    internal static bool IsUsable(View view)
    {
        return !view.IsTemplate
            && view.ViewType != ViewType.ProjectBrowser
            && view.ViewType != ViewType.SystemBrowser
            && view.ViewType != ViewType.Internal
            && view.ViewType != ViewType.Undefined;
    }

    internal List<View> Views()
    {
        return new FilteredElementCollector(document).OfClass(typeof(View))
            .Cast<View>()
            .Where(IsUsable)
            .ToList();
    }

    internal View View(string idOrName, string where)
    {
        // A template or browser view reached by id is not returned; it falls through to the name
        // search and so fails there like an unknown name.
        if (Element(idOrName) is View byId && IsUsable(byId)) return byId;
        var all = Views();
        var matches = all.Where(v => v.Name == idOrName).ToList();
        if (matches.Count == 1) return matches[0];

        // On a duplicate the list shows only the views sharing the name, with their kind, so the
        // client can see which id to give.
        throw BridgeException.NotFound(matches.Count == 0
            ? where + ": no view '" + idOrName + "'"
            : string.Format("{0}: {1} views are named '{2}'; give the id", where, matches.Count, idOrName),
            (matches.Count == 0 ? all : matches).Take(Shown)
                .Select(v => v.Name + " (" + Forms.Kind(v) + ")"));
    }

    // === element types ==================================================

    /// <summary>
    /// <c>id</c>, <c>Family: Type</c> or, where the name does not
    /// collide, the type name. The candidates are already the right category
    /// and the right class, so what is only wanted is to name the type.
    /// </summary>
    internal ElementType Type(string idOrName, IReadOnlyList<ElementType> candidates, string what, string where)
    {
        var byId = Element(idOrName);
        if (byId is ElementType byIdType)
        {
            // An id of the wrong category or class is refused even though the element exists, so a
            // wall type can not be placed as a door.
            if (candidates.Any(c => c.Id == byIdType.Id)) return byIdType;
            throw BridgeException.NotFound(where + ": '" + Forms.Label(byIdType)
                + "' is not a " + what + " type");
        }

        // «Family: Type» is tried before the bare type name, so a full label never meets a
        // collision with another family's type of the same name.
        var matches = candidates.Where(c => Forms.Label(c) == idOrName).ToList();
        if (matches.Count == 0) matches = candidates.Where(c => c.Name == idOrName).ToList();
        if (matches.Count == 1) return matches[0];

        // Candidates are sorted case-insensitively before the 25 are taken, so the reply shows the
        // first 25 by name and not by collection order.
        throw BridgeException.NotFound(matches.Count == 0
            ? where + ": no " + what + " type '" + idOrName + "'"
            : string.Format("{0}: {1} {2} types are named '{3}'; give «Family: Type» or the id",
                where, matches.Count, what, idOrName),
            (matches.Count == 0 ? candidates : matches)
                .Select(Forms.Label)
                .OrderBy(l => l, StringComparer.CurrentCultureIgnoreCase)
                .Take(Shown));
    }

    internal List<ElementType> OfClass<T>() where T : ElementType
    {
        return new FilteredElementCollector(document).OfClass(typeof(T)).Cast<ElementType>().ToList();
    }

    internal List<ElementType> Symbols(params BuiltInCategory[] categories)
    {
        var filter = new ElementMulticategoryFilter(categories);
        return new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .WherePasses(filter).Cast<ElementType>().ToList();
    }

    internal static bool TakesDrawing(View view)
    {
        // Templates are excluded here as well, since IsUsable is not applied to this check.
        return !view.IsTemplate
            && (view.ViewType == ViewType.FloorPlan
                || view.ViewType == ViewType.CeilingPlan
                || view.ViewType == ViewType.AreaPlan
                || view.ViewType == ViewType.EngineeringPlan
                || view.ViewType == ViewType.DraftingView);
    }
}
