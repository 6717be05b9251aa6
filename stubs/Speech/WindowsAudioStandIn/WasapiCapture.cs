// Stand-in for NAudio.Wasapi's WasapiCapture (not the real Windows capture): the default
// microphone plays the WAV file named by DORSAVEL_MICROPHONE_WAV, then silence; without that
// setting it records silence only. Audio arrives in real time, in buffers of 100 ms.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IDisposable
{
	private readonly string? sound = Environment.GetEnvironmentVariable("DORSAVEL_MICROPHONE_WAV");
	private volatile bool stopping;
	private Thread? thread;

	public WasapiCapture()
	{
		if (sound is null) return;
		using var reader = new WaveFileReader(sound);
		WaveFormat = reader.WaveFormat;
	}

	public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

	public event EventHandler<WaveInEventArgs>? DataAvailable;

	public event EventHandler<StoppedEventArgs>? RecordingStopped;

	public void StartRecording()
	{
		stopping = false;
		thread = new Thread(Record) { IsBackground = true };
		thread.Start();
	}

	/// <summary>Asks for a stop; RecordingStopped follows from the recording thread.</summary>
	public void StopRecording() => stopping = true;

	private void Record()
	{
		Exception? failure = null;
		try
		{
			using var reader = sound is null ? null : new WaveFileReader(sound);
			var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
			var clock = System.Diagnostics.Stopwatch.StartNew();
			for (var chunk = 1; !stopping; chunk++)
			{
				var read = reader?.Read(buffer, 0, buffer.Length) ?? 0;
				Array.Clear(buffer, read, buffer.Length - read);
				DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
				var wait = chunk * 100 - clock.ElapsedMilliseconds;
				if (wait > 0) Thread.Sleep((int)wait);
			}
		}
		catch (Exception exception) { failure = exception; }
		RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
	}

	public void Dispose()
	{
		StopRecording();
		if (thread is not null && thread != Thread.CurrentThread) thread.Join();
	}
}
