// A stand-in for Windows SAPI off Windows, not the real speech engine: it writes each spoken text to
// standard output as one line, with the voice, rate and volume in force.
using System.Runtime.InteropServices;

namespace PacienciaAcessivel.Stubs;

/// <summary>
/// Holds only the members Voice calls through dynamic; the types are public because dynamic binding
/// fails on non-public ones, and Voice is typed object because Voice assigns it from an object.
/// </summary>
[ProgId("SAPI.SpVoice")]
public sealed class SapiSpVoice
{
    private static readonly SapiVoiceToken[] voices = [new("stub-ana", "Ana (substituta)"), new("stub-bruno", "Bruno (substituta)")];
    public object Voice { get; set; } = voices[0];
    public int Rate { get; set; }
    public int Volume { get; set; } = 100;
    public SapiVoiceTokens GetVoices() => new(voices);

    /// <summary>The purge Voice sends before each text is empty and writes nothing; line breaks become spaces.</summary>
    public void Speak(string text, int flags) { if (text.Length > 0) Console.WriteLine($"[fala {((SapiVoiceToken)Voice).Id}, velocidade {Rate}, volume {Volume}] {text.Replace('\n', ' ')}"); }
}

public sealed class SapiVoiceTokens(SapiVoiceToken[] items) { public int Count => items.Length; public SapiVoiceToken Item(int i) => items[i]; }

public sealed record SapiVoiceToken(string Id, string Description) { public string GetDescription() => Description; }
