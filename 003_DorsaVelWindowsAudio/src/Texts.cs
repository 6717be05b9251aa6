using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// Texte-Dienst dieses Helpers. Der Ordner des Sprachvorrats kommt über `ALMENEX_TEXTE`, die
/// Oberflächenvariante über `ALMENEX_VARIANTE` aus der Prozess-Umgebung. Jeder Text des Helpers
/// läuft durch `Get`/`Format`; fehlt der Vorrat oder ist er unvollständig, ist kein Vorrat geladen.
/// </summary>
internal static class Texts
{
    /// <summary>
    /// The catalog is loaded once, on first use, and the result is cached even when it is null, so
    /// later changes to the environment or files have no effect.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>?> catalog = new(Load);

    /// <summary>
    /// Gibt an, ob der Vorrat geladen ist. Die Helper-Ansagen verzweigen hierauf: fehlt er,
    /// bleibt jede am Aufrufort fest hinterlegte deutsche Fassung in Kraft.
    /// </summary>
    internal static bool Available => catalog.Value != null;

    /// <summary>Der per Schlüssel hinterlegte Text der gewählten Variante.</summary>
    /// <exception cref="KeyNotFoundException">Der Schlüssel ist nicht Teil des Vorrats.</exception>
    internal static string Get(string key)
    {
        string? value;
        if (catalog.Value is not null && catalog.Value.TryGetValue(key, out value)) {
            return value;
        }
        throw new KeyNotFoundException(key);
    }

    /// <summary>
    /// Setzt den Text mit `{name}`-Platzhaltern für alle übergebenen Namen neu zusammen; ein
    /// nicht übergebener Platzhalter bleibt wortwörtlich stehen.
    /// </summary>
    internal static string Format(string key, params (string, string)[] values)
    {
        string template = Get(key);
        StringBuilder result = new StringBuilder();
        int position = 0;
        // Example: "Hi {n}, {x}" with ("n","Ana") gives "Hi Ana, {x}". A '{' with no later '}'
        // ends the scan and copies the rest as it is.
        while (position < template.Length) {
            int open = template.IndexOf('{', position);
            int close = open < 0 ? -1 : template.IndexOf('}', open);
            if (open < 0 || close < 0) {
                result.Append(template, position, template.Length - position);
                break;
            }
            result.Append(template, position, open - position);
            // The name runs to the first '}' after the '{', so "{a{b}" looks up "a{b".
            string name = template.Substring(open + 1, close - open - 1);
            // With duplicate names, the first pair in the array wins.
            int hit = System.Array.FindIndex(values, item => item.Item1 == name);
            result.Append(hit >= 0 ? values[hit].Item2 : template.Substring(open, close - open + 1));
            position = close + 1;
        }
        return result.ToString();
    }

    private static IReadOnlyDictionary<string, string>? Load()
    {
        string? folder = System.Environment.GetEnvironmentVariable("ALMENEX_TEXTE");
        string? variant = System.Environment.GetEnvironmentVariable("ALMENEX_VARIANTE");
        // Beide Werte stammen aus der Prozess-Umgebung. Ein nicht voll qualifizierter oder
        // nullbytehaltiger Vorrat-Ordner und jede unbekannte Variante bedeuten, ohne Dateizugriff
        // leise auf keinen Vorrat zurückzufallen.
        if (folder == null || !Path.IsPathFullyQualified(folder) || folder.Contains('\0')
            || (variant != "de-CH" && variant != "de-DE" && variant != "en-GB" && variant != "en-US"
            && variant != "fr-CH" && variant != "it-CH")) {
            return null;
        }
        try {
            // de-CH is always read and is the reference key set, even when it is not the chosen
            // variant.
            Dictionary<string, string> primary = Read(Path.Combine(folder, "de-CH.json"));
            Dictionary<string, string> result = variant == "en-GB" || variant == "en-US" || variant == "fr-CH" || variant == "it-CH"
                ? Read(Path.Combine(folder, variant + ".json"))
                : new Dictionary<string, string>(primary, StringComparer.Ordinal);
            if (variant == "de-DE") {
                // de-DE may hold only the keys that differ from de-CH; its entries overwrite the
                // copied ones.
                foreach (KeyValuePair<string, string> item in Read(Path.Combine(folder, "de-DE.json"))) {
                    result[item.Key] = item.Value;
                }
            }
            // Extra keys in the variant are allowed. A missing de-CH key rejects the whole catalog
            // rather than failing later in Get.
            return primary.Keys.All(result.ContainsKey) ? result : null;
        }
        catch {
            return null;
        }
    }

    private static Dictionary<string, string> Read(string path)
    {
        FileInfo file = new FileInfo(path);
        // The size cap of 1 MiB is checked before anything is read into memory.
        if (!file.Exists || file.Length > 1024 * 1024) {
            throw new InvalidDataException();
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
        if (document.RootElement.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException();
        }
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty item in document.RootElement.EnumerateObject()) {
            string? value = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() : null;
            // Non-string and empty values reject the file, so Get never returns an empty text.
            if (string.IsNullOrEmpty(value)) {
                throw new InvalidDataException();
            }
            // The indexer means that if a JSON key appears twice, the last value wins.
            result[item.Name] = value;
        }
        return result;
    }
}
