// Stand-in for the model download server (not the real model host): writes a tiny whisper.cpp
// model in the ggml file layout with random weights (fixed seed), serves it on 127.0.0.1 and
// prints its address, size and SHA-256 as one JSON line. Runs until it is ended.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

var model = TinyModel.Write();
var port = args.Length == 1 ? int.Parse(args[0]) : FreePort();
var address = $"http://127.0.0.1:{port}/ggml-base-q5_1.bin";
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine(JsonSerializer.Serialize(new { url = address, bytes = model.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(model)) }));
while (true)
{
	var context = await listener.GetContextAsync();
	using var response = context.Response;
	if (context.Request.Url?.AbsolutePath != "/ggml-base-q5_1.bin")
	{
		response.StatusCode = 404;
		continue;
	}
	response.ContentType = "application/octet-stream";
	response.ContentLength64 = model.Length;
	try { await response.OutputStream.WriteAsync(model); } catch (HttpListenerException) { }
}

static int FreePort()
{
	var probe = new TcpListener(IPAddress.Loopback, 0);
	probe.Start();
	var port = ((IPEndPoint)probe.LocalEndpoint).Port;
	probe.Stop();
	return port;
}

/// <summary>
/// whisper.cpp's layout: magic, hyperparameters, mel filters, vocabulary, then each tensor as
/// dimensions, name, type and data. One encoder and one decoder layer of width 64, the real
/// multilingual vocabulary size, half floats for the matrices.
/// </summary>
static class TinyModel
{
	private const int Vocab = 51865, AudioContext = 1500, TextContext = 448, State = 64, Mels = 80, Fft = 201, Text = 50257;

	public static byte[] Write()
	{
		var random = new Random(9);
		using var stream = new MemoryStream();
		using var output = new BinaryWriter(stream);
		output.Write(0x67676d6c);
		// n_vocab, n_audio_ctx, n_audio_state, n_audio_head, n_audio_layer, n_text_ctx,
		// n_text_state, n_text_head, n_text_layer, n_mels, ftype (1: half floats)
		foreach (var value in new[] { Vocab, AudioContext, State, 1, 1, TextContext, State, 1, 1, Mels, 1 }) output.Write(value);
		output.Write(Mels);
		output.Write(Fft);
		for (var i = 0; i < Mels * Fft; i++) output.Write((float)random.NextDouble() * 0.1f);
		// The text tokens only; whisper.cpp names the special tokens itself. It looks up the blank
		// " ", which is token 220 as in the real vocabulary.
		output.Write(Text);
		for (var i = 0; i < Text; i++)
		{
			var word = System.Text.Encoding.ASCII.GetBytes(i == 220 ? " " : Word(i));
			output.Write(word.Length);
			output.Write(word);
		}
		void Tensor(string name, int[] shape, bool half, Func<float> value)
		{
			output.Write(shape.Length);
			output.Write(name.Length);
			output.Write(half ? 1 : 0);
			foreach (var size in shape) output.Write(size);
			output.Write(System.Text.Encoding.ASCII.GetBytes(name));
			for (var i = shape.Aggregate(1, (a, b) => a * b); i > 0; i--)
			{
				if (half) output.Write((Half)value()); else output.Write(value());
			}
		}
		float Weight() => (float)(random.NextDouble() * 2 - 1) * 0.2f;
		float One() => 1f;
		float Zero() => 0f;
		void Block(string prefix, bool cross)
		{
			foreach (var part in cross ? new[] { "attn", "cross_attn" } : ["attn"])
			{
				Tensor($"{prefix}.{part}_ln.weight", [State], false, One);
				Tensor($"{prefix}.{part}_ln.bias", [State], false, Zero);
				Tensor($"{prefix}.{part}.query.weight", [State, State], true, Weight);
				Tensor($"{prefix}.{part}.query.bias", [State], false, Zero);
				Tensor($"{prefix}.{part}.key.weight", [State, State], true, Weight);
				Tensor($"{prefix}.{part}.value.weight", [State, State], true, Weight);
				Tensor($"{prefix}.{part}.value.bias", [State], false, Zero);
				Tensor($"{prefix}.{part}.out.weight", [State, State], true, Weight);
				Tensor($"{prefix}.{part}.out.bias", [State], false, Zero);
			}
			Tensor($"{prefix}.mlp_ln.weight", [State], false, One);
			Tensor($"{prefix}.mlp_ln.bias", [State], false, Zero);
			Tensor($"{prefix}.mlp.0.weight", [State, 4 * State], true, Weight);
			Tensor($"{prefix}.mlp.0.bias", [4 * State], false, Zero);
			Tensor($"{prefix}.mlp.2.weight", [4 * State, State], true, Weight);
			Tensor($"{prefix}.mlp.2.bias", [State], false, Zero);
		}
		Tensor("encoder.positional_embedding", [State, AudioContext], false, Weight);
		Tensor("encoder.conv1.weight", [3, Mels, State], true, Weight);
		Tensor("encoder.conv1.bias", [1, State], false, Zero);
		Tensor("encoder.conv2.weight", [3, State, State], true, Weight);
		Tensor("encoder.conv2.bias", [1, State], false, Zero);
		Tensor("encoder.ln_post.weight", [State], false, One);
		Tensor("encoder.ln_post.bias", [State], false, Zero);
		Block("encoder.blocks.0", false);
		Tensor("decoder.positional_embedding", [State, TextContext], false, Weight);
		Tensor("decoder.token_embedding.weight", [State, Vocab], true, Weight);
		Tensor("decoder.ln.weight", [State], false, One);
		Tensor("decoder.ln.bias", [State], false, Zero);
		Block("decoder.blocks.0", true);
		output.Flush();
		return stream.ToArray();
	}

	/// <summary>Token i as a made-up syllable with a leading space, e.g. " ka" or " temo".</summary>
	private static string Word(int i)
	{
		const string consonants = "bdfgklmnprstvz", vowels = "aeiou";
		var word = " ";
		do
		{
			word += consonants[i % consonants.Length].ToString() + vowels[i / consonants.Length % vowels.Length];
			i /= consonants.Length * vowels.Length;
		}
		while (i > 0);
		return word;
	}
}
