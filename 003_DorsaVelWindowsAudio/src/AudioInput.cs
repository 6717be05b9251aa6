using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// Audio as whisper.cpp takes it: 16 kHz mono samples between -1 and 1.
/// </summary>
internal static class AudioInput
{
	private const int Rate = 16_000;

	/// <summary>
	/// The loudest sample must reach -40 dBFS; quieter input counts as silence and is not analysed.
	/// </summary>
	private const float SignalLevel = 0.01f;

	public static Memory<float> ReadFile(string path, CancellationToken token)
	{
		using var reader = new WaveFileReader(path);
		return Convert(reader, token);
	}

	public static bool HasSignal(ReadOnlySpan<float> samples)
	{
		foreach (var sample in samples)
		{
			if (Math.Abs(sample) >= SignalLevel) return true;
		}
		return false;
	}

	/// <summary>
	/// Mixes all channels down to one and resamples to 16 kHz; NAudio reads 8, 16, 24 and 32 bit PCM
	/// and IEEE float.
	/// </summary>
	public static float[] Convert(IWaveProvider source, CancellationToken token)
	{
		ISampleProvider samples = new Downmix(source.ToSampleProvider());
		if (samples.WaveFormat.SampleRate != Rate) samples = new WdlResamplingSampleProvider(samples, Rate);
		var result = new List<float>();
		var buffer = new float[Rate];
		int read;
		while ((read = samples.Read(buffer)) > 0)
		{
			token.ThrowIfCancellationRequested();
			result.AddRange(buffer.AsSpan(0, read));
		}
		Array.Clear(buffer);
		return result.ToArray();
	}

	private sealed class Downmix(ISampleProvider source) : ISampleProvider
	{
		private readonly int channels = source.WaveFormat.Channels;
		private float[] frames = [];

		public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

		public int Read(Span<float> buffer)
		{
			if (frames.Length < buffer.Length * channels) frames = new float[buffer.Length * channels];
			var read = source.Read(frames.AsSpan(0, buffer.Length * channels)) / channels;
			for (var frame = 0; frame < read; frame++)
			{
				var sum = 0f;
				for (var channel = 0; channel < channels; channel++) sum += frames[frame * channels + channel];
				buffer[frame] = sum / channels;
			}
			return read;
		}
	}
}
