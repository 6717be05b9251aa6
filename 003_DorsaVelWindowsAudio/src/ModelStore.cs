using System.Security.Cryptography;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// The speech model in its directory. Its address, size and SHA-256 come from the settings
/// DORSAVEL_MODEL_URL, DORSAVEL_MODEL_BYTES and DORSAVEL_MODEL_SHA256; without them they name the
/// multilingual ggml base q5_1 model. A file counts as installed only with that size and hash.
/// </summary>
internal sealed class ModelStore(string directory)
{
	private const string FileName = "ggml-base-q5_1.bin";
	private static readonly HttpClient Http = new();

	private string FilePath => Path.Combine(directory, FileName);

	private static Uri Address => new(Environment.GetEnvironmentVariable("DORSAVEL_MODEL_URL") ?? "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + FileName);

	private static long Size => long.TryParse(Environment.GetEnvironmentVariable("DORSAVEL_MODEL_BYTES"), out var size) ? size : 59_707_625;

	private static string Hash => Environment.GetEnvironmentVariable("DORSAVEL_MODEL_SHA256") ?? "422f1ae452ade6f30a004d7e5c6a43195e4433bc370bf23fac9cc591f01a8898";

	private static bool Matches(byte[] hash) => Convert.ToHexString(hash).Equals(Hash, StringComparison.OrdinalIgnoreCase);

	public async Task<bool> IsInstalledAsync(CancellationToken token)
	{
		var file = new FileInfo(FilePath);
		if (!file.Exists || file.Length != Size) return false;
		await using var stream = file.OpenRead();
		return Matches(await SHA256.HashDataAsync(stream, token));
	}

	/// <summary>
	/// Downloads the model beside its final name and moves it in place only once size and hash
	/// hold; a failed or cancelled download leaves no file behind.
	/// </summary>
	public async Task PrepareAsync(CancellationToken token)
	{
		if (await IsInstalledAsync(token)) return;
		Directory.CreateDirectory(directory);
		var partial = FilePath + "." + Guid.NewGuid().ToString("N") + ".part";
		try
		{
			bool complete;
			try
			{
				using var response = await Http.GetAsync(Address, HttpCompletionOption.ResponseHeadersRead, token);
				response.EnsureSuccessStatusCode();
				await using var source = await response.Content.ReadAsStreamAsync(token);
				await using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
				{
					using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
					var buffer = new byte[81920];
					long length = 0;
					int read;
					// Reading stops as soon as the body outgrows the expected size.
					while ((read = await source.ReadAsync(buffer, token)) > 0 && (length += read) <= Size)
					{
						hash.AppendData(buffer, 0, read);
						await target.WriteAsync(buffer.AsMemory(0, read), token);
					}
					complete = length == Size && Matches(hash.GetHashAndReset());
				}
			}
			catch (HttpRequestException) { complete = false; }
			if (!complete) throw new InvalidOperationException("the model download does not have the expected size and SHA-256");
			File.Move(partial, FilePath, true);
		}
		finally
		{
			File.Delete(partial);
		}
	}

	/// <summary>
	/// The installed model's bytes, checked against size and hash once more after reading.
	/// </summary>
	public async Task<byte[]> ReadVerifiedAsync(CancellationToken token)
	{
		var file = new FileInfo(FilePath);
		if (file.Exists && file.Length == Size)
		{
			var bytes = await File.ReadAllBytesAsync(file.FullName, token);
			if (bytes.LongLength == Size && Matches(SHA256.HashData(bytes))) return bytes;
		}
		throw new InvalidOperationException("the model is not installed or does not have the expected size and SHA-256");
	}
}
