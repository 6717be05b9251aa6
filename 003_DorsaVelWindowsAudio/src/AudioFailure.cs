namespace DorsaVel.WindowsAudio;

/// <summary>
/// A failure the host answers with its code and its already translated message.
/// </summary>
internal sealed class AudioFailure(string code, string message) : Exception(message)
{
	public string Code { get; } = code;
}
