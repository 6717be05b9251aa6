using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlmeNex.Bridge
{
    /// <summary>
    /// The way back from an applied change set, as the steps of a change set that takes it back:
    /// each step's reversals run, last step first, then what was created is deleted, once nothing
    /// that existed before rests on it any more (an element on a created layer or level).
    /// </summary>
    public static class UndoPlan
    {
        public static List<object> Build(IReadOnlyList<IReadOnlyList<JsonObject>> reversals, IReadOnlyList<string> createdIds, IReadOnlyList<string> changedIds)
        {
            var plan = new List<object>();
            for (int index = reversals.Count - 1; index >= 0; index--)
            {
                foreach (JsonObject step in reversals[index])
                {
                    plan.Add(step);
                }
            }
            if (createdIds.Count > 0)
            {
                plan.Add(new JsonObject().Set("op", "delete").Set("ids", createdIds.Cast<object>().ToList()));
            }
            return plan;
        }

        /// <summary>Each planned step that would touch an id outside what was created or changed.</summary>
        public static List<string> Violations(IReadOnlyList<object> plan, IReadOnlyList<string> createdIds, IReadOnlyList<string> changedIds)
        {
            var allowed = new HashSet<string>(createdIds.Concat(changedIds), StringComparer.Ordinal);
            var violations = new List<string>();
            for (int index = 0; index < plan.Count; index++)
            {
                var step = plan[index] as JsonObject;
                var ids = new List<object>();
                if (step != null && step["id"] is string)
                {
                    ids.Add(step["id"]);
                }
                if (step != null && step["ids"] is List<object>)
                {
                    ids.AddRange((List<object>)step["ids"]);
                }
                foreach (object id in ids)
                {
                    if (!(id is string) || !allowed.Contains((string)id))
                    {
                        violations.Add("undo step " + index.ToString(CultureInfo.InvariantCulture) + " (" + (step["op"] as string) + ") touches '" + id + "', which this change set neither created nor changed");
                    }
                }
            }
            return violations;
        }
    }

    /// <summary>
    /// What each step of a set created, so that a later step can name it as "@&lt;step&gt;.&lt;n&gt;":
    /// the n-th element, counting from 0, that step &lt;step&gt; created.
    /// </summary>
    public sealed class CreatedElements
    {
        private static readonly Regex Pattern = new Regex("^@([0-9]{1,2})\\.([0-9]{1,4})$", RegexOptions.CultureInvariant);

        private readonly Dictionary<int, List<string>> created = new Dictionary<int, List<string>>();

        public void Record(int stepIndex, IEnumerable<string> createdIds)
        {
            created[stepIndex] = createdIds.ToList();
        }

        /// <summary>A plain id as it is; a reference to an earlier step's element as that element's id.</summary>
        public string Resolve(string reference, int stepIndex)
        {
            Match match = Pattern.Match(reference);
            if (!match.Success)
            {
                return reference;
            }
            int step = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int n = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (step >= stepIndex)
            {
                throw BridgeException.Invalid("'" + reference + "' must name an earlier step than step " + stepIndex.ToString(CultureInfo.InvariantCulture));
            }
            List<string> ids;
            if (!created.TryGetValue(step, out ids) || n >= ids.Count)
            {
                int count = ids == null ? 0 : ids.Count;
                throw BridgeException.Invalid("'" + reference + "': step " + step.ToString(CultureInfo.InvariantCulture) + " created " + count.ToString(CultureInfo.InvariantCulture) + " element(s)");
            }
            return ids[n];
        }
    }
}
