using System.Diagnostics;
using Whisper.net;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// The whisper.cpp runtime that Whisper.net loads on first use from its runtime package.
/// </summary>
internal static class NativeRuntime
{
	/// <summary>
	/// The language codes the loaded runtime knows, for example "de" or "en"; loads the runtime if
	/// it is not loaded yet.
	/// </summary>
	public static string[] LoadLanguages() => WhisperFactory.GetSupportedLanguages().ToArray();

	/// <summary>
	/// Loads the runtime and lists the native modules of it in this process; every module of the
	/// runtime package carries "whisper" in its file name.
	/// </summary>
	public static object[] Inspect()
	{
		LoadLanguages();
		using var process = Process.GetCurrentProcess();
		var modules = process.Modules.Cast<ProcessModule>()
			.Where(module => module.ModuleName.Contains("whisper", StringComparison.OrdinalIgnoreCase))
			.Select(module => (object)new { name = module.ModuleName, path = module.FileName })
			.ToArray();
		if (modules.Length == 0) throw new DllNotFoundException("whisper");
		return modules;
	}
}
