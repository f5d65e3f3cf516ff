/*
 * Tests the speech, sound and focus-guidance layers by capturing what the voice writes to Console.
 * WithOutput swaps Console.Out for a StringWriter and puts the old writer back even if the test
 * throws. Heard pumps the WinForms message loop until a text appears or a time limit passes,
 * because spoken text and focus hints only come out after queued messages and timers run. Tests
 * that assert silence wait for text that never comes, so the whole time limit is pumped.
 */
using PacienciaAcessivel;
using Xunit;

/// <summary>Off Windows the voice speaks through the SAPI stand-in, which writes each text to standard output.</summary>
public class SpeechTests
{
    static string Heard(StringWriter output, string text, int ms = 3000)
    {
        // Checks in 20 ms steps and returns the whole output whether or not the text appeared;
        // callers that expect silence pass a short limit.
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end && !output.ToString().Contains(text);) { Application.DoEvents(); Thread.Sleep(20); }
        return output.ToString();
    }

    static T WithOutput<T>(Func<StringWriter, T> act)
    {
        var old = Console.Out; var output = new StringWriter();
        Console.SetOut(output);
        try { return act(output); } finally { Console.SetOut(old); }
    }

    [Fact]
    public void VoiceSpeaksOnceWithTheChosenSettingsAndStopsWhenOff() => WithOutput(output =>
    {
        using var voice = new Voice();
        // Index 1 is chosen so the configured voice differs from entry 0. The test therefore needs
        // at least two voices.
        var chosen = Voice.AvailableVoices()[1];
        voice.Configure(new Preferences { VoiceId = chosen.Id, VoiceRate = 4, VoiceVolume = 35 });
        voice.Say("Rei de copas na fundação.");
        var lines = Heard(output, "copas").Split('\n').Where(l => l.Contains("Rei de copas na fundação.")).ToList();
        // Exactly one line must carry the sentence, so a single Say is spoken once, with a prefix
        // naming the voice id, rate and volume.
        Assert.Single(lines);
        Assert.Contains($"[fala {chosen.Id}, velocidade 4, volume 35]", lines[0]);
        voice.Enabled = false; voice.Say("Texto calado.");
        Assert.DoesNotContain("Texto calado.", Heard(output, "Texto calado.", 500));
        return 0;
    });

    [Fact]
    public void UnknownVoiceIdFallsBackToTheDefaultVoice() => WithOutput(output =>
    {
        using var voice = new Voice();
        var voices = Voice.AvailableVoices();
        // A non-default voice is set first, so falling back to voices[0] later is visible rather
        // than a no-op.
        voice.Configure(new Preferences { VoiceId = voices[1].Id });
        voice.Say("Primeira frase.");
        Heard(output, "Primeira frase.");
        voice.Configure(new Preferences { VoiceId = "inexistente" });
        voice.Say("Segunda frase.");
        // An unknown id falls back to entry 0, and a fresh Preferences brings rate 0 and volume
        // 100.
        Assert.Contains($"[fala {voices[0].Id}, velocidade 0, volume 100] Segunda frase.", Heard(output, "Segunda frase."));
        return 0;
    });

    [Fact]
    public void AudioHasOneSoundPerCueAndPlaysNothingWhileDisabled()
    {
        var cues = Enum.GetValues(typeof(Cue)).Cast<Cue>().ToList();
        // Each cue's wave bytes are compared as Base64 strings, and the distinct count must equal
        // the number of cues.
        Assert.Equal(cues.Count, cues.Select(c => Convert.ToBase64String(Audio.Wave(c))).Distinct().Count());
        using var audio = new Audio();
        // A new Audio starts disabled, and Play reports false without playing.
        Assert.False(audio.Play(Cue.Move));
        audio.Enabled = true;
        Assert.True(audio.Play(Cue.Win));
        audio.Stop();
    }

    [Fact]
    public void GuidedHintIsSpokenAndSurvivesWithSpeechOff() => WithOutput(output =>
    {
        using var voice = new Voice();
        using var form = new Form();
        var first = new Button { Text = "Primeiro" }; var button = new Button { Text = "Botão de teste", Top = 40 };
        form.Controls.AddRange([first, button]);
        ControlGuidance.Configure(voice, () => true);
        ControlGuidance.Attach(form, voice);
        form.Show(); Application.DoEvents();
        button.Focus();
        // The spoken text is the control's caption, then ". ", then the guide text for the topic
        // "principal".
        Assert.Contains("Botão de teste. " + ControlGuideText.Resolve("principal", "Botão de teste", "button"), Heard(output, "acionar este botão"));
        voice.Enabled = false;
        var said = output.ToString().Length;
        first.Focus();
        // With the voice off, moving focus adds nothing. "\0" never appears, so Heard pumps the
        // full 600 ms.
        Assert.Equal(said, Heard(output, "\0", 600).Length); // pumps past the timer; nothing more is said

        // ControlGuidance is configured statically, so it is stopped here to keep it out of later
        // tests.
        ControlGuidance.Stop();
        return 0;
    });
}
