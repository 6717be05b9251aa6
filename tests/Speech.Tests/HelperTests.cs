/*
 * Drives the speech helper process end to end against a shared ModelServer fixture, sending one
 * JSON request per line and reading JSON replies and events back. Run covers one-shot command-line
 * calls by closing standard input at once and collecting the exit code and both output streams.
 * The other tests keep a Helper open and match replies by id or events by name. Model-backed tests
 * point the helper at the fixture's installed folder, while prepare tests use fresh subfolders so
 * the download starts from nothing.
 */
using System.Text.Json;
using Xunit;

namespace DorsaVel.WindowsAudio.Tests;

public sealed class HelperTests(ModelServer model) : IClassFixture<ModelServer>
{
	/// <summary>
	/// Both accessors throw if the reply lacks the expected object, so a reply of the wrong kind
	/// fails the test instead of comparing a missing value.
	/// </summary>
	private static string Code(JsonElement reply) => reply.GetProperty("error").GetProperty("code").GetString()!;

	private static string Phase(JsonElement reply) => reply.GetProperty("result").GetProperty("phase").GetString()!;

	/// <summary>
	/// Closing standard input first gives the helper end of input at once, and both streams are
	/// read to their end before the exit code is taken.
	/// </summary>
	private static (int Exit, string Output, string Error) Run(Dictionary<string, string?> settings, params string[] arguments)
	{
		using var process = Helper.Start(settings, arguments);
		process.StandardInput.Close();
		var output = process.StandardOutput.ReadToEnd();
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		return (process.ExitCode, output, error);
	}

	[Fact]
	public void VersionAndRuntimeCheckAnswer()
	{
		var version = Run([], "--version");
		Assert.Equal(0, version.Exit);
		// The reported download size must equal this fixed byte count.
		Assert.Equal(59_707_625, JsonDocument.Parse(version.Output).RootElement.GetProperty("modelDownloadBytes").GetInt64());
		var runtime = Run([], "--runtime-check");
		Assert.Equal(0, runtime.Exit);
		// The runtime check lists loaded modules by name, and one of them must contain libwhisper.
		var modules = JsonDocument.Parse(runtime.Output).RootElement.GetProperty("modules").EnumerateArray().Select(module => module.GetProperty("name").GetString()).ToList();
		Assert.Contains(modules, name => name!.Contains("libwhisper"));
	}

	[Theory]
	[InlineData(null, "de-CH")]
	[InlineData("texts", "de-AT")]
	[InlineData("incomplete", "en-US")]
	public void WithoutItsTextsTheHelperExitsWithTwo(string? folder, string variant)
	{
		// Three cases: the texts setting removed, the default folder kept with only the variant
		// switched to de-AT, or a folder whose en-US catalog lacks keys. Each must end with exit
		// code 2 and an error naming the setting.
		var settings = Helper.Settings();
		settings["ALMENEX_VARIANTE"] = variant;
		if (folder is null) settings.Remove("ALMENEX_TEXTE");
		if (folder == "incomplete")
		{
			// en-US lacks a key that de-CH holds, so the whole catalog is refused.
			var texts = Directory.CreateDirectory(Path.Combine(model.Folder, "incomplete")).FullName;
			// The de-CH catalog is copied whole, so only the one-key en-US file makes this folder
			// incomplete.
			File.Copy(Path.Combine(settings["ALMENEX_TEXTE"]!, "de-CH.json"), Path.Combine(texts, "de-CH.json"), true);
			File.WriteAllText(Path.Combine(texts, "en-US.json"), """{"cancelled": "Cancelled."}""");
			settings["ALMENEX_TEXTE"] = texts;
		}
		// No arguments are given, so the exit code comes from startup alone.
		var run = Run(settings);
		Assert.Equal(2, run.Exit);
		Assert.Contains("ALMENEX_TEXTE", run.Error);
	}

	[Fact]
	public void StatusAnswersAndTheCapabilitiesFollow()
	{
		using var helper = new Helper(model.Settings(), "--model-directory", model.Installed);
		helper.Send("""{"id":"s","method":"status"}""");
		// The start's inventory may still run when status comes; its capabilities event then
		// stands before or after the reply.
		JsonElement? reply = null, capabilities = null;
		// Looping until both are seen accepts either order. The id check runs first, so reply
		// lines never reach the event lookup.
		while (reply is null || capabilities is null)
		{
			var line = helper.Next(candidate => candidate.TryGetProperty("id", out _) || candidate.GetProperty("event").GetString() == "capabilities");
			if (line.TryGetProperty("id", out _)) reply = line;
			else capabilities = line.GetProperty("state");
		}
		Assert.Equal("idle", Phase(reply.Value));
		Assert.True(capabilities.Value.GetProperty("supported").GetBoolean());
		Assert.Contains("de-DE", capabilities.Value.GetProperty("availableLocales").EnumerateArray().Select(locale => locale.GetString()));
	}

	[Fact]
	public void PrepareFetchesTheModelAndReportsItInstalled()
	{
		// A fresh subfolder holds no model, so prepare has to download it from the fixture.
		var directory = Path.Combine(model.Folder, "prepare");
		using var helper = new Helper(model.Settings(), "--model-directory", directory);
		// The locale is sent as fr_fr, and the state must report it as fr-FR.
		helper.Send("""{"id":"p","method":"prepare","locale":"fr_fr"}""");
		// Skips capabilities events until one lists at least one installed locale.
		var installed = helper.Event("capabilities", line => line.GetProperty("state").GetProperty("installedLocales").GetArrayLength() > 0);
		Assert.Equal("fr-FR", installed.GetProperty("state").GetProperty("locale").GetString());
		Assert.Equal("idle", Phase(helper.Reply("p")));
		// The saved file must match the fixture's byte count exactly, so a partial file fails.
		Assert.Equal(model.Bytes, new FileInfo(Path.Combine(directory, "ggml-base-q5_1.bin")).Length);
	}

	[Fact]
	public void ADownloadThatFailsItsHashLeavesNoFile()
	{
		var directory = Path.Combine(model.Folder, "mismatch");
		// With this hash passed to Settings the prepare must fail, and afterwards the directory
		// must hold no file at all, partial or whole.
		using var helper = new Helper(model.Settings(new string('0', 64)), "--model-directory", directory);
		helper.Send("""{"id":"p","method":"prepare","locale":"de-DE"}""");
		Assert.Equal("TRANSCRIPTION_FAILED", Code(helper.Reply("p")));
		Assert.Empty(Directory.GetFiles(directory));
		// A transcription sent afterwards must fail with the same code.
		helper.Send("""{"id":"t","method":"transcribeFile","locale":"de-DE","path":"/nowhere.wav"}""");
		Assert.Equal("TRANSCRIPTION_FAILED", Code(helper.Reply("t")));
	}

	[Fact]
	public void TranscribeFileAnswersTranscriptsAndTheFinalOne()
	{
		// Wave's second argument is the length in seconds: 2 gives the 2000 ms checked below.
		var sound = Helper.Wave(model.Folder, 2, 0.4);
		using var helper = new Helper(model.Settings(), "--model-directory", model.Installed);
		// The double dollar sign keeps single braces as literal JSON, and only the doubled braces
		// insert the path.
		helper.Send($$"""{"id":"f","method":"transcribeFile","locale":"de-DE","path":"{{sound}}"}""");
		// The first transcript event must be a partial one with text. The final one comes later,
		// and its text must equal the reply's.
		var partial = helper.Event("transcript").GetProperty("transcript");
		Assert.False(partial.GetProperty("final").GetBoolean());
		Assert.NotEqual("", partial.GetProperty("text").GetString());
		var final = helper.Event("transcript", line => line.GetProperty("transcript").GetProperty("final").GetBoolean()).GetProperty("transcript");
		Assert.Equal(2000, final.GetProperty("durationMs").GetInt64());
		Assert.Equal("file", final.GetProperty("source").GetString());
		var reply = helper.Reply("f");
		Assert.Equal(final.GetProperty("text").GetString(), reply.GetProperty("transcript").GetProperty("text").GetString());
	}

	[Fact]
	public void SilenceGivesAnEmptyTranscript()
	{
		// With 0 as the last argument the wave is silent, so the first transcript event must
		// already be final and empty.
		var sound = Helper.Wave(model.Folder, 1, 0);
		using var helper = new Helper(model.Settings(), "--model-directory", model.Installed);
		helper.Send($$"""{"id":"f","method":"transcribeFile","locale":"de-DE","path":"{{sound}}"}""");
		var transcript = helper.Event("transcript").GetProperty("transcript");
		Assert.True(transcript.GetProperty("final").GetBoolean());
		Assert.Equal("", transcript.GetProperty("text").GetString());
	}

	[Fact]
	public void ListeningTranscribesWhatTheMicrophonePlayed()
	{
		var settings = model.Settings();
		// The microphone setting points at a one-second wave that the helper takes as its input.
		settings["DORSAVEL_MICROPHONE_WAV"] = Helper.Wave(model.Folder, 1, 0.4);
		using var helper = new Helper(settings, "--model-directory", model.Installed);
		helper.Send("""{"id":"l","method":"startListening","locale":"it-IT","mode":"dictation"}""");
		Assert.Equal("listening", Phase(helper.Reply("l")));
		// The pause lets the one-second recording play before listening is finished.
		Thread.Sleep(1500);
		helper.Send("""{"id":"f","method":"finishListening"}""");
		var final = helper.Event("transcript", line => line.GetProperty("transcript").GetProperty("final").GetBoolean()).GetProperty("transcript");
		Assert.Equal("microphone", final.GetProperty("source").GetString());
		Assert.NotEqual("", final.GetProperty("text").GetString());
		Assert.Equal("idle", Phase(helper.Reply("f")));
	}

	[Fact]
	public void StopCancelsListening()
	{
		using var helper = new Helper(model.Settings(), "--model-directory", model.Installed);
		helper.Send("""{"id":"l","method":"startListening","locale":"de-DE","mode":"dictation"}""");
		Assert.Equal("listening", Phase(helper.Reply("l")));
		// Stop ends listening, so the later finishListening has nothing to finish.
		helper.Send("""{"id":"s","method":"stop"}""");
		Assert.Equal("idle", Phase(helper.Reply("s")));
		helper.Send("""{"id":"f","method":"finishListening"}""");
		Assert.Equal("AUDIO_NOT_LISTENING", Code(helper.Reply("f")));
	}

	[Fact]
	public void ADeniedMicrophoneIsReported()
	{
		var registry = Path.Combine(model.Folder, "registry.json");
		// The registry setting points at this file, whose microphone consent value is Deny.
		File.WriteAllText(registry, """{"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone": {"Value": "Deny"}}""");
		var settings = model.Settings();
		settings["DORSAVEL_REGISTRY"] = registry;
		using var helper = new Helper(settings, "--model-directory", model.Installed);
		helper.Send("""{"id":"l","method":"startListening","locale":"de-DE","mode":"dictation"}""");
		Assert.Equal("MICROPHONE_PERMISSION", Code(helper.Reply("l")));
	}

	[Fact]
	public void RefusedRequestsAnswerTheirCodes()
	{
		using var helper = new Helper(model.Settings(), "--model-directory", model.Installed);
		// All refused requests go to one process, so each error must leave the helper answering
		// the next request.
		helper.Send("""{"id":"1","method":"speak"}""");
		Assert.Equal("AUDIO_UNSUPPORTED", Code(helper.Reply("1")));
		helper.Send("""{"id":"2","method":"fly"}""");
		Assert.Equal("UNKNOWN_METHOD", Code(helper.Reply("2")));
		// An empty id is a protocol error. Its reply carries a null id, so it is found by its
		// error rather than by id.
		helper.Send("""{"id":"","method":"status"}""");
		var bad = helper.Next(line => line.TryGetProperty("error", out _));
		Assert.Equal(JsonValueKind.Null, bad.GetProperty("id").ValueKind);
		Assert.Equal("AUDIO_PROTOCOL", Code(bad));
		helper.Send("""{"id":"3","method":"prepare","locale":"xx-XX"}""");
		Assert.Equal("LOCALE_UNSUPPORTED", Code(helper.Reply("3")));
		// A supported locale with mode command is refused as an invalid mode.
		helper.Send("""{"id":"4","method":"startListening","locale":"de-DE","mode":"command"}""");
		Assert.Equal("INVALID_MODE", Code(helper.Reply("4")));
	}
}
