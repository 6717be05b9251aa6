using System.Runtime.ExceptionServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// Records the default microphone through WASAPI in the device's own format and hands the take
/// over as 16 kHz mono samples.
/// </summary>
internal sealed class MicrophoneCapture : IDisposable
{
	private readonly WasapiCapture device = new();
	private readonly MemoryStream take = new();
	private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private Exception? failure;
	private bool disposed;

	public MicrophoneCapture()
	{
		device.DataAvailable += (_, data) =>
		{
			lock (take) take.Write(data.Buffer, 0, data.BytesRecorded);
			// The first delivered buffer shows that the device runs.
			started.TrySetResult();
		};
		device.RecordingStopped += (_, end) =>
		{
			failure = end.Exception;
			if (end.Exception is not null) started.TrySetException(end.Exception);
			stopped.TrySetResult();
		};
	}

	/// <summary>Completes once the device delivers audio, or fails with the device's error.</summary>
	public Task Started => started.Task;

	/// <summary>Completes when the device has stopped, on request or by itself.</summary>
	public Task Stopped => stopped.Task;

	public void Start() => device.StartRecording();

	public void Stop()
	{
		lock (take)
		{
			if (!disposed && !stopped.Task.IsCompleted) device.StopRecording();
		}
	}

	public async Task<float[]> FinishAsync(CancellationToken token)
	{
		Stop();
		await stopped.Task.WaitAsync(token);
		if (failure is not null) ExceptionDispatchInfo.Throw(failure);
		byte[] audio;
		lock (take)
		{
			audio = take.ToArray();
			Array.Clear(take.GetBuffer());
		}
		try { return AudioInput.Convert(new RawSourceWaveStream(audio, 0, audio.Length, device.WaveFormat), token); }
		finally { Array.Clear(audio); }
	}

	public void Dispose()
	{
		lock (take)
		{
			disposed = true;
			Array.Clear(take.GetBuffer());
		}
		device.Dispose();
	}
}
