/*
 * Plain data types describe the audio helper: an immutable state snapshot, transcript results,
 * incoming commands and one running operation. Operation bundles an id, locale and method with its
 * own cancellation source, a completion source and a replaceable worker task, plus two mutable
 * flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// All properties are init-only, so a changed state is a new instance, typically made with a `with`
/// copy.
/// </summary>
internal sealed record AudioState
{
    public bool Supported { get; init; }
    public bool CapabilitiesReady { get; init; }
    public string Phase { get; init; } = "idle";
    public string PreparationStage { get; init; } = "";
    public string Locale { get; init; } = "de-DE";
    public string[] AvailableLocales { get; init; } = Array.Empty<string>();
    public string[] InstalledLocales { get; init; } = Array.Empty<string>();
    public string MicrophonePermission { get; init; } = "notDetermined";
    public string Transcript { get; init; } = "";
    public string? Error { get; init; }
    public string Mode { get; init; } = "dictation";
    public string? UtteranceId { get; init; }
}

internal sealed record Transcript(
    string Id,
    string Text,
    string Locale,
    string Source,
    bool Final,
    long? DurationMs = null,
    long? PositionMs = null,
    long[][]? Marks = null);

internal sealed record Command(string Id, string Method, string Locale, string Mode, string Path);

internal sealed class Operation
{
    public Operation(string id, string locale, string method)
    {
        Id = id;
        Locale = locale;
        Method = method;
        Cancellation = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps code awaiting Finish from running inline on the
        // thread that completes it.
        Finish = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Starting with a completed task means awaiting Worker before a real worker is assigned
        // returns at once instead of failing on null.
        Worker = Task.CompletedTask;
    }

    public string Id { get; }
    public string Locale { get; }
    public string Method { get; }
    public CancellationTokenSource Cancellation { get; }
    public TaskCompletionSource Finish { get; }
    public Task Worker { get; set; }
    public string? FinishRequest { get; set; }
    public bool InitialReplySent { get; set; }
}
