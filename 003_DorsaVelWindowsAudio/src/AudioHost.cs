/*
 * Runs a speech-recognition host that reads one JSON command per line from standard input and
 * writes replies and events as JSON lines to standard output, using Whisper for microphone
 * dictation or local files. ReceiveAsync checks each line and dispatches it. A start command first
 * stops any earlier operation, then makes a new Operation active and runs RunAsync for it on a
 * worker task; replies for it come later from that worker. The state record, the active operation
 * and the background inventory check are shared under the gate lock, and most state changes are
 * published as a "state" event. RunAsync waits for the inventory check before it looks at
 * Supported.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using Whisper.net;

namespace DorsaVel.WindowsAudio;

internal sealed class AudioHost : IAsyncDisposable
{
	/// <summary>
	/// Camel-case property names; the relaxed encoder writes non-ASCII transcript text as it is,
	/// without escaping it.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	/// <summary>
	/// A locale is offered only if the native runtime lists its language part (the text before
	/// '-'), e.g. "pt-PT" needs "pt".
	/// </summary>
	private static readonly string[] Locales =
	["de-DE", "en-US", "fr-FR", "it-IT", "es-ES", "pt-PT", "nl-NL", "pl-PL", "sq-AL", "tr-TR", "uk-UA"];
	private readonly ModelStore models;
	/// <summary>
	/// Guards state, active, inventory, inventoryRevision and disposed.
	/// </summary>
	private readonly object gate = new();
	/// <summary>
	/// A separate lock, because FailReply in ReceiveAsync writes without holding gate; it keeps
	/// whole JSON lines from interleaving.
	/// </summary>
	private readonly object output = new();
	private AudioState state = new();
	private Task inventory = Task.CompletedTask;
	private Operation? active;
	/// <summary>
	/// Incremented by each refresh and by a successful prepare, so a background check that finishes
	/// later cannot overwrite newer InstalledLocales.
	/// </summary>
	private long inventoryRevision;
	private bool disposed;

	public AudioHost(string modelDirectory)
	{
		models = new ModelStore(modelDirectory);
		RefreshInventory();
	}

	/// <summary>
	/// Flushes after each line so the reading process sees every message at once.
	/// </summary>
	private void Write(object value)
	{
		lock (output)
		{
			Console.Out.WriteLine(JsonSerializer.Serialize(value, Json));
			Console.Out.Flush();
		}
	}

	private void Publish() => Write(new { @event = "state", state });
	private void Reply(string id) => Write(new { id, result = state });
	private void FailReply(string? id, AudioFailure error) => Write(new { id, error = new { code = error.Code, message = error.Message } });

	/// <summary>
	/// True only while the host is not disposed, this operation is still the active one and it has
	/// not been cancelled.
	/// </summary>
	private bool Current(Operation operation) => !disposed && ReferenceEquals(active, operation) && !operation.Cancellation.IsCancellationRequested;

	/// <summary>
	/// Turns a superseded operation into OperationCanceledException, which RunAsync's handler
	/// reports as AUDIO_CANCELLED.
	/// </summary>
	private void RequireCurrent(Operation operation)
	{
		operation.Cancellation.Token.ThrowIfCancellationRequested();
		if (!Current(operation)) throw new OperationCanceledException();
	}

	/// <summary>
	/// The change is applied and published only while the operation is current, under gate.
	/// </summary>
	private void Change(Operation operation, Func<AudioState, AudioState> change)
	{
		lock (gate)
		{
			RequireCurrent(operation);
			state = change(state);
			Publish();
		}
	}

	private void Preparing(Operation operation, string stage) => Change(operation, previous => previous with
	{
		Phase = "preparing", PreparationStage = stage
	});

	/// <summary>
	/// "Deny" in any of the three consent keys wins over "Allow" in another; e.g. machine Allow
	/// plus user Deny gives "denied". Missing keys and non-string values are ignored, and access
	/// errors fall back to "notDetermined".
	/// </summary>
	private static string MicrophonePermission()
	{
		try
		{
			using var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
			using var user = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
			using var nonPackaged = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
			var values = new[] { machine?.GetValue("Value"), user?.GetValue("Value"), nonPackaged?.GetValue("Value") }.OfType<string>().ToArray();
			if (values.Any(value => value.Equals("Deny", StringComparison.OrdinalIgnoreCase))) return "denied";
			if (values.Any(value => value.Equals("Allow", StringComparison.OrdinalIgnoreCase))) return "authorized";
		}
		catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { }
		return "notDetermined";
	}

	/// <summary>
	/// At most one check runs at a time; a call made while one is still running starts nothing new.
	/// </summary>
	private void RefreshInventory()
	{
		long revision;
		lock (gate)
		{
			if (!inventory.IsCompleted || disposed) return;
			revision = ++inventoryRevision;
			inventory = Task.Run(async () =>
			{
				var supported = false;
				string? unavailable = null;
				var available = Array.Empty<string>();
				var installed = false;
				try
				{
					var languages = NativeRuntime.LoadLanguages().ToHashSet(StringComparer.Ordinal);
					available = Locales.Where(locale => languages.Contains(locale.Split('-')[0])).ToArray();
					supported = available.Length != 0;
					// Installed state is only checked when some locale is supported.
					if (supported) installed = await models.IsInstalledAsync(CancellationToken.None);
				}
				catch (AudioFailure failure) { unavailable = failure.Message; }
				catch (Exception) { unavailable = Texts.Get("runtimeLoadFailed"); }
				lock (gate)
				{
					// A result from an older revision, or one that arrives after disposal, is
					// dropped.
					if (disposed || revision != inventoryRevision) return;
					state = state with
					{
						Supported = supported,
						CapabilitiesReady = true,
						AvailableLocales = available,
						InstalledLocales = installed ? available : [],
						MicrophonePermission = MicrophonePermission(),
						Error = supported ? state.Error : unavailable
					};
					Write(new { @event = "capabilities", state });
				}
			});
		}
	}

	/// <summary>
	/// Accepts underscores and any case and returns the canonical entry, e.g. "pt_pt" gives
	/// "pt-PT".
	/// </summary>
	private static string Locale(string? value)
	{
		if (value is null || !Locales.Contains(value.Replace('_', '-'), StringComparer.OrdinalIgnoreCase)) throw new AudioFailure("LOCALE_UNSUPPORTED", Texts.Get("chooseAvailableLanguage"));
		return Locales.First(locale => locale.Equals(value.Replace('_', '-'), StringComparison.OrdinalIgnoreCase));
	}

	public async Task ReceiveAsync(string line)
	{
		Command command;
		try
		{
			// The line must fit in 65,536 UTF-8 bytes, and the id must be non-empty, at most 160
			// bytes and free of NUL characters.
			if (Encoding.UTF8.GetByteCount(line) > 65_536) throw new JsonException();
			command = JsonSerializer.Deserialize<Command>(line, Json) ?? throw new JsonException();
			if (string.IsNullOrEmpty(command.Id) || Encoding.UTF8.GetByteCount(command.Id) > 160 || command.Id.Contains('\0')) throw new JsonException();
		}
		// A bad line is answered without an id, since it has no usable one.
		catch (JsonException) { FailReply(null, new AudioFailure("AUDIO_PROTOCOL", Texts.Get("invalidRequest"))); return; }
		try
		{
			switch (command.Method)
			{
				case "status":
					RefreshInventory();
					lock (gate) { Reply(command.Id); }
					break;
				case "prepare":
				case "startListening":
				case "transcribeFile":
				{
					var locale = Locale(command.Locale);
					if (command.Method == "startListening" && command.Mode != "dictation") throw new AudioFailure("INVALID_MODE", Texts.Get("dictationOnly"));
					// Waiting here means the previous worker has ended before a new operation
					// becomes active.
					await StopAsync();
					lock (gate)
					{
						var operation = new Operation(command.Id, locale, command.Method);
						active = operation;
						// While speech is unsupported, the error keeps the reason that RunAsync reports.
						state = state with { Locale = locale, Phase = "preparing", PreparationStage = "checking-locale", Transcript = "", Error = state.Supported ? null : state.Error, UtteranceId = operation.Id, Mode = "dictation" };
						Publish();
						// The worker is assigned inside the same lock that sets active, so a
						// StopAsync that reads active finds Worker already set.
						operation.Worker = Task.Run(() => RunAsync(operation, command.Path));
					}
					break;
				}
				case "finishListening":
					lock (gate)
					{
						// Only one finish request is accepted per dictation, and only in the
						// listening phase; its reply is sent later by TranscribeAsync or by the
						// failure path in RunAsync.
						if (active is null || active.Method != "startListening" || state.Phase != "listening" || active.FinishRequest is not null) throw new AudioFailure("AUDIO_NOT_LISTENING", Texts.Get("notListening"));
						active.FinishRequest = command.Id;
						active.Finish.TrySetResult();
					}
					break;
				case "stop":
					await StopAsync();
					lock (gate) { Reply(command.Id); }
					break;
				case "resumeSpeaking":
				case "speak":
				case "pauseSpeaking":
					throw new AudioFailure("AUDIO_UNSUPPORTED", Texts.Get("noReadAloud"));
				default:
					throw new AudioFailure("UNKNOWN_METHOD", Texts.Get("unknownMethod"));
			}
		}
		catch (AudioFailure failure) { FailReply(command.Id, failure); }
	}

	/// <summary>
	/// Produces the reply to the start command: for prepare once the model loads, for
	/// startListening once capture has begun, and for transcribeFile with the transcript.
	/// </summary>
	private async Task RunAsync(Operation operation, string? path)
	{
		var token = operation.Cancellation.Token;
		try
		{
			// Waiting for the inventory check lets the Supported test below use the runtime
			// result.
			await inventory.WaitAsync(token);
			lock (gate)
			{
				RequireCurrent(operation);
				if (!state.Supported) throw new AudioFailure("AUDIO_UNSUPPORTED", state.Error ?? Texts.Get("speechUnavailable"));
			}
			Preparing(operation, "checking-assets");
			if (operation.Method == "prepare")
			{
				await models.PrepareAsync(token);
				Preparing(operation, "preparing-analyzer");
				// The processor is built only to prove the verified model loads, then disposed.
				using var factory = WhisperFactory.FromBuffer(await models.ReadVerifiedAsync(token));
				using var processor = factory.CreateBuilder().WithLanguage(operation.Locale.Split('-')[0]).Build();
				lock (gate)
				{
					RequireCurrent(operation);
					// Invalidates any pending inventory check so it cannot reset InstalledLocales
					// to an older value.
					inventoryRevision++;
					state = state with { InstalledLocales = state.AvailableLocales, Phase = "idle", PreparationStage = null, Error = null };
					Write(new { @event = "capabilities", state });
					Publish();
					Reply(operation.Id);
					operation.InitialReplySent = true;
				}
				return;
			}
			var model = await models.ReadVerifiedAsync(token);
			Preparing(operation, "preparing-analyzer");
			using var analyzerFactory = WhisperFactory.FromBuffer(model);
			using var analyzer = analyzerFactory.CreateBuilder()
				.WithLanguage(operation.Locale.Split('-')[0])
				.WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8))
				.WithNoContext().WithTemperature(0).WithNoSpeechThreshold(0.6f)
				.Build();
			token.ThrowIfCancellationRequested();
			if (operation.Method == "transcribeFile")
			{
				if (path is null) throw new AudioFailure("INVALID_AUDIO_FILE", Texts.Get("chooseLocalFile"));
				Change(operation, previous => previous with { Phase = "transcribing", PreparationStage = null });
				var file = AudioInput.ReadFile(path, token);
				try { await TranscribeAsync(operation, analyzer, file, "file"); }
				finally { file.Span.Clear(); }
				return;
			}
			Preparing(operation, "awaiting-permission");
			if (MicrophonePermission() == "denied") throw new AudioFailure("MICROPHONE_PERMISSION", Texts.Get("microphonePermission"));
			Preparing(operation, "choosing-format");
			using var capture = new MicrophoneCapture();
			// Cancellation stops the capture, so the waits below end.
			using var cancelCapture = token.Register(capture.Stop);
			Preparing(operation, "starting-engine");
			capture.Start();
			// A start that takes longer than 8 seconds throws TimeoutException, which Describe
			// maps to MICROPHONE_UNAVAILABLE.
			await capture.Started.WaitAsync(TimeSpan.FromSeconds(8), token);
			lock (gate)
			{
				RequireCurrent(operation);
				state = state with { Phase = "listening", PreparationStage = null, MicrophonePermission = "authorized" };
				Publish();
				Reply(operation.Id);
				operation.InitialReplySent = true;
			}
			// Listening ends on a finish request or when capture stops by itself.
			await Task.WhenAny(operation.Finish.Task, capture.Stopped).WaitAsync(token);
			token.ThrowIfCancellationRequested();
			var samples = await capture.FinishAsync(token);
			Change(operation, previous => previous with { Phase = "transcribing", PreparationStage = null });
			await TranscribeAsync(operation, analyzer, samples, "microphone");
		}
		catch (Exception exception)
		{
			// Cancellation of any kind becomes AUDIO_CANCELLED; the state is only touched if the
			// operation is still current, but the pending replies are still answered.
			var failure = token.IsCancellationRequested || exception is OperationCanceledException ? new AudioFailure("AUDIO_CANCELLED", Texts.Get("cancelled")) : Describe(exception, operation.Method);
			lock (gate)
			{
				if (Current(operation))
				{
					state = state with { Phase = "error", PreparationStage = null, Error = failure.Message, MicrophonePermission = failure.Code == "MICROPHONE_PERMISSION" ? "denied" : state.MicrophonePermission };
					Publish();
				}
				if (!operation.InitialReplySent)
				{
					FailReply(operation.Id, failure);
					operation.InitialReplySent = true;
				}
				if (operation.FinishRequest is { } finishID)
				{
					FailReply(finishID, failure);
					operation.FinishRequest = null;
				}
			}
		}
	}

	/// <summary>
	/// Duration in milliseconds assumes 16 kHz samples, e.g. 48,000 samples give 3,000 ms; only
	/// file input gets a duration and a timeline.
	/// </summary>
	private async Task TranscribeAsync(Operation operation, WhisperProcessor processor, Memory<float> samples, string source)
	{
		var text = new StringBuilder();
		var hasTimeline = source == "file";
		long? duration = hasTimeline ? samples.Length * 1000L / 16000L : null;
		var timeline = new List<long[]>();
		// Audio without signal skips recognition and ends with an empty final transcript.
		if (AudioInput.HasSignal(samples.Span))
		{
			await foreach (var segment in processor.ProcessAsync(samples, operation.Cancellation.Token))
			{
				var value = segment.Text.Trim();
				if (value.Length == 0) continue;
				if (text.Length != 0) text.Append(' ');
				// Each timeline entry pairs the character offset where the segment text starts
				// with its start time, clamped to the duration.
				if (hasTimeline) timeline.Add([text.Length, Math.Clamp((long)segment.Start.TotalMilliseconds, 0, duration!.Value)]);
				text.Append(value);
				// Stops once the text grows beyond 300,000 UTF-8 bytes.
				if (Encoding.UTF8.GetByteCount(text.ToString()) > 300_000) throw new AudioFailure("TRANSCRIPT_LIMIT", Texts.Get("transcriptLimit"));
				lock (gate)
				{
					RequireCurrent(operation);
					state = state with { Transcript = text.ToString() };
					Write(new { @event = "transcript", transcript = new Transcript(operation.Id, state.Transcript, operation.Locale, source, false, duration, hasTimeline ? Math.Clamp((long)segment.End.TotalMilliseconds, 0, duration!.Value) : null, null) });
					Publish();
				}
			}
		}
		lock (gate)
		{
			RequireCurrent(operation);
			var transcript = new Transcript(operation.Id, text.ToString(), operation.Locale, source, true, duration, duration, hasTimeline ? timeline.ToArray() : null);
			state = state with { Phase = "idle", PreparationStage = null, Transcript = transcript.Text, Error = null };
			Publish();
			Write(new { @event = "transcript", transcript });
			// A file transcription answers its original request with the transcript; a dictation
			// answers the finish request instead.
			if (source == "file") { Write(new { id = operation.Id, result = state, transcript }); operation.InitialReplySent = true; }
			if (operation.FinishRequest is { } finishID) { Reply(finishID); operation.FinishRequest = null; }
		}
	}

	private static AudioFailure Describe(Exception exception, string method)
	{
		if (exception is AudioFailure failure) return failure;
		// 0x80070005 is the access-denied HRESULT; it is checked before the generic COM case below
		// so it maps to a permission failure.
		if (exception is COMException { HResult: unchecked((int)0x80070005) }) return new AudioFailure("MICROPHONE_PERMISSION", Texts.Get("microphoneAccessDenied"));
		if (method == "startListening" && exception is COMException or TimeoutException) return new AudioFailure("MICROPHONE_UNAVAILABLE", Texts.Get("microphoneUnavailable"));
		if (exception is IOException or UnauthorizedAccessException) return new AudioFailure("AUDIO_FILE_ACCESS", Texts.Get("fileAccess"));
		return new AudioFailure("TRANSCRIPTION_FAILED", Texts.Get("processingInterrupted"));
	}

	/// <summary>
	/// Clears active before cancelling so the old worker is no longer current, and awaits it
	/// outside gate, because the worker's failure path must take gate to finish.
	/// </summary>
	private async Task StopAsync()
	{
		Operation? previous;
		lock (gate)
		{
			previous = active;
			active = null;
			// While speech is unsupported, the error keeps the reason that RunAsync reports.
			state = state with { Phase = "idle", PreparationStage = null, Transcript = "", Error = state.Supported ? null : state.Error, UtteranceId = null };
		}
		if (previous is not null)
		{
			previous.Cancellation.Cancel();
			await previous.Worker;
			previous.Cancellation.Dispose();
		}
		lock (gate) Publish();
	}

	/// <summary>
	/// Setting disposed first stops the inventory check and any running operation from changing
	/// state further.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		lock (gate) disposed = true;
		await StopAsync();
		await inventory;
	}

	/// <summary>
	/// Exit codes: 0 on normal end of input, 1 on an unexpected exception, 2 on bad arguments,
	/// missing texts or an oversized line.
	/// </summary>
	public static async Task<int> Main(string[] args)
	{
		Console.InputEncoding = new UTF8Encoding(false);
		Console.OutputEncoding = new UTF8Encoding(false);
		if (args.SequenceEqual(["--version"]))
		{
			Console.WriteLine("{\"name\":\"dorsavel-windows-audio\",\"version\":1,\"protocolVersion\":1,\"engine\":\"whisper.cpp\",\"modelDownloadBytes\":59707625}");
			return 0;
		}
		if (args.SequenceEqual(["--runtime-check"]))
		{
			try
			{
				var modules = NativeRuntime.Inspect();
				Console.WriteLine(JsonSerializer.Serialize(new { name = "dorsavel-windows-audio", modules }, Json));
				return 0;
			}
			catch (Exception) { return 1; }
		}
		if (!Texts.Available)
		{
			Console.Error.WriteLine("The helper texts named by ALMENEX_TEXTE and ALMENEX_VARIANTE are missing or incomplete.");
			return 2;
		}
		if (args.Length is not (0 or 2) || (args.Length == 2 && args[0] != "--model-directory")) return 2;
		try
		{
			var directory = args.Length == 2 ? args[1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsaVel", "speech-models");
			await using var host = new AudioHost(directory);
			var line = new StringBuilder();
			int value;
			// Reads one character at a time; carriage returns are dropped, empty lines ignored,
			// and text after the last newline is never processed.
			while ((value = Console.In.Read()) != -1)
			{
				if (value == '\n')
				{
					// Commands are handled in order; start commands return once their worker is
					// launched.
					if (line.Length != 0) await host.ReceiveAsync(line.ToString());
					line.Clear();
				}
				else if (value != '\r')
				{
					// A line over 65,536 characters ends the process, and await using still
					// disposes the host.
					if (line.Length >= 65_536) return 2;
					line.Append((char)value);
				}
			}
			return 0;
		}
		catch (Exception) { return 1; }
	}
}
