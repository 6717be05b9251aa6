/*
 * Runs the speech helper as a child process and exchanges JSON lines with it. Send writes a
 * request to its standard input, the output handler parses each stdout line into a queue, and
 * Next, Reply and Event take from that queue until a matching line arrives or time runs out. Start
 * removes inherited ALMENEX_ and DORSAVEL_ variables before applying the given settings, so those
 * come only from the test. ModelServer starts the model server, reads its url, size and hash from
 * the first line it prints, then has one helper prepare the model into Installed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace DorsaVel.WindowsAudio.Tests;

/// <summary>The speech helper as its own process, spoken to a JSON line at a time.</summary>
internal sealed class Helper : IDisposable
{
	private readonly Process process;
	/// <summary>
	/// Filled by the output thread and drained by Next; once adding is complete, an empty queue
	/// makes TryTake return false at once instead of waiting.
	/// </summary>
	private readonly BlockingCollection<JsonElement> lines = new();
	// Set before the kill: a killed helper may leave half a line, which no test reads.
	private volatile bool closing;

	public Helper(IDictionary<string, string?> settings, params string[] arguments)
	{
		process = Start(settings, arguments);
		process.OutputDataReceived += (_, line) =>
		{
			// A null line means standard output has ended.
			if (line.Data is null) lines.CompleteAdding();
			else if (!closing) lines.Add(JsonDocument.Parse(line.Data).RootElement.Clone());
		};
		process.BeginOutputReadLine();
	}

	/// <summary>
	/// Single throws when the metadata key is absent or appears twice.
	/// </summary>
	public static string Path(string name) => typeof(Helper).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == name).Value!;

	/// <summary>The settings a run of the helper needs: its texts in de-CH, nothing else inherited.</summary>
	public static Dictionary<string, string?> Settings() => new()
	{
		["ALMENEX_TEXTE"] = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path("Helper"))!, "texts"),
		["ALMENEX_VARIANTE"] = "de-CH"
	};

	public static Process Start(IDictionary<string, string?> settings, params string[] arguments)
	{
		var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false) };
		start.ArgumentList.Add(Path("Helper"));
		foreach (var argument in arguments) start.ArgumentList.Add(argument);
		// The names are copied with ToList first, because removing entries while enumerating Keys
		// would throw.
		foreach (var name in start.Environment.Keys.Where(name => name.StartsWith("ALMENEX_") || name.StartsWith("DORSAVEL_")).ToList()) start.Environment.Remove(name);
		foreach (var setting in settings) start.Environment[setting.Key] = setting.Value;
		return Process.Start(start)!;
	}

	public void Send(string line)
	{
		process.StandardInput.WriteLine(line);
		process.StandardInput.Flush();
	}

	/// <summary>The next line that the test waits for; lines before it are passed over.</summary>
	public JsonElement Next(Func<JsonElement, bool> wanted, int seconds = 30)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		// The wait is recomputed from one deadline, so skipped lines count against the whole
		// limit: after 29.9 s of unwanted lines only 100 ms remain. Math.Max keeps the value at 0
		// or above, since -1 would mean waiting forever.
		while (lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
		{
			if (wanted(line)) return line;
		}
		throw new TimeoutException("no such line from the helper");
	}

	/// <summary>
	/// Only a string id counts as a match.
	/// </summary>
	public JsonElement Reply(string id) => Next(line => line.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == id);

	public JsonElement Event(string name, Func<JsonElement, bool>? wanted = null) => Next(line => line.TryGetProperty("event", out var value) && value.GetString() == name && (wanted is null || wanted(line)));

	public void Dispose()
	{
		closing = true;
		// Because closing is already set, partial output produced by the kill is dropped.
		if (!process.HasExited) process.Kill();
		process.WaitForExit();
		process.Dispose();
	}

	/// <summary>A 16 bit stereo WAV at 44.1 kHz: a 440 Hz tone, or silence at level 0.</summary>
	public static string Wave(string directory, double seconds, double level)
	{
		// The name depends only on the level, so a second file with the same level replaces the
		// first.
		var path = System.IO.Path.Combine(directory, $"sound-{level}.wav");
		var frames = (int)(44_100 * seconds);
		using var output = new BinaryWriter(File.Create(path));
		// Each frame holds 4 bytes (2 channels of 16 bits). For 1 s that is 44100 frames, 176400
		// data bytes and a RIFF size of 176436.
		output.Write("RIFF"u8); output.Write(36 + frames * 4); output.Write("WAVEfmt "u8);
		output.Write(16); output.Write((short)1); output.Write((short)2); output.Write(44_100); output.Write(44_100 * 4); output.Write((short)4); output.Write((short)16);
		output.Write("data"u8); output.Write(frames * 4);
		for (var i = 0; i < frames; i++)
		{
			// A level of 0 gives all-zero samples; the same sample goes to both channels.
			var sample = (short)(level * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / 44_100));
			output.Write(sample); output.Write(sample);
		}
		return path;
	}
}

/// <summary>
/// The stand-in model server for the whole class, and one directory where the helper has
/// prepared the model from it.
/// </summary>
public sealed class ModelServer : IDisposable
{
	private readonly Process server;

	public ModelServer()
	{
		server = Process.Start(new ProcessStartInfo("dotnet", [Helper.Path("ModelServer")]) { RedirectStandardOutput = true })!;
		// ReadLine blocks until the server prints its JSON description of the model.
		var model = JsonDocument.Parse(server.StandardOutput.ReadLine()!).RootElement;
		Url = model.GetProperty("url").GetString()!;
		Bytes = model.GetProperty("bytes").GetInt64();
		Sha256 = model.GetProperty("sha256").GetString()!;
		Directory.CreateDirectory(Folder);
		using var helper = new Helper(Settings(), "--model-directory", Installed);
		helper.Send("""{"id":"setup","method":"prepare","locale":"de-DE"}""");
		// Reading result throws when the reply has none, so a failed prepare makes the constructor
		// fail.
		helper.Reply("setup").GetProperty("result");
	}

	public string Url { get; }
	public long Bytes { get; }
	public string Sha256 { get; }
	public string Folder { get; } = Path.Combine(Path.GetTempPath(), "speech-tests-" + Guid.NewGuid().ToString("N"));
	public string Installed => Path.Combine(Folder, "installed");

	public Dictionary<string, string?> Settings(string? sha256 = null)
	{
		var settings = Helper.Settings();
		settings["DORSAVEL_MODEL_URL"] = Url;
		settings["DORSAVEL_MODEL_BYTES"] = Bytes.ToString();
		settings["DORSAVEL_MODEL_SHA256"] = sha256 ?? Sha256;
		return settings;
	}

	public void Dispose()
	{
		server.Kill();
		server.WaitForExit();
		server.Dispose();
		Directory.Delete(Folder, true);
	}
}
