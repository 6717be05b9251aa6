// Stand-in for the Windows registry (not the real Microsoft.Win32.Registry): its keys and values
// are read from the JSON file named by DORSAVEL_REGISTRY, one object a key, e.g.
// {"HKEY_CURRENT_USER\\SOFTWARE\\...\\microphone": {"Value": "Deny"}}. Without the setting the
// registry is empty, as it is when the file is missing.
using System.Text.Json;

namespace Microsoft.Win32;

public static class Registry
{
	public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
	public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey : IDisposable
{
	internal RegistryKey(string name) => Name = name;

	public string Name { get; }

	/// <summary>A key exists when it or a key below it is listed.</summary>
	public RegistryKey? OpenSubKey(string name)
	{
		var path = Name + "\\" + name;
		return Keys().Any(key => key.Name.Equals(path, StringComparison.OrdinalIgnoreCase) || key.Name.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)) ? new RegistryKey(path) : null;
	}

	/// <summary>Strings come back as strings and numbers as DWORDs.</summary>
	public object? GetValue(string name)
	{
		foreach (var key in Keys().Where(key => key.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
		{
			foreach (var value in key.Value.EnumerateObject().Where(value => value.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
			{
				return value.Value.ValueKind == JsonValueKind.Number ? value.Value.GetInt32() : value.Value.GetString();
			}
		}
		return null;
	}

	public void Dispose() { }

	private static JsonProperty[] Keys()
	{
		var file = Environment.GetEnvironmentVariable("DORSAVEL_REGISTRY");
		if (string.IsNullOrEmpty(file) || !File.Exists(file)) return [];
		using var document = JsonDocument.Parse(File.ReadAllText(file));
		return document.RootElement.Clone().EnumerateObject().ToArray();
	}
}
