using System.Media;

namespace PacienciaAcessivel;

/// <summary>Game sounds: each cue is a few tones built in memory as a WAV and played with SoundPlayer.</summary>
public sealed class Audio : IDisposable
{
    private const int RATE = 22050;
    /// <summary>Each cue as (frequency, milliseconds) notes; frequency 0 is a pause.</summary>
    private static readonly Dictionary<Cue, (int Hz, int Ms)[]> Notes = new()
    {
        [Cue.Shuffle] = [(330, 25), (660, 25), (440, 25), (880, 25), (550, 25)],
        [Cue.Draw] = [(700, 45)],
        [Cue.Select] = [(880, 60)],
        [Cue.Move] = [(520, 70)],
        [Cue.Reveal] = [(520, 50), (780, 80)],
        [Cue.Foundation] = [(660, 60), (990, 100)],
        [Cue.Invalid] = [(180, 90), (150, 130)],
        [Cue.Cancel] = [(600, 50), (400, 70)],
        [Cue.Undo] = [(440, 50), (330, 50), (440, 50)],
        [Cue.Save] = [(523, 60), (659, 60), (784, 90)],
        [Cue.Recover] = [(784, 60), (659, 60), (523, 90)],
        [Cue.Delete] = [(300, 60), (200, 110)],
        [Cue.Hint] = [(988, 40), (0, 40), (988, 40)],
        [Cue.Win] = [(523, 110), (659, 110), (784, 110), (1047, 300)],
    };
    private readonly SoundPlayer player = new();
    /// <summary>
    /// Stops each cue once its notes are over: without a sound device Mono's player keeps its
    /// thread spinning until Stop.
    /// </summary>
    private readonly System.Windows.Forms.Timer end = new();
    public bool Enabled { get; set; }

    public Audio() => end.Tick += (_, _) => Stop();

    /// <summary>16-bit mono PCM: each note fades out so the cue ends without a click.</summary>
    public static byte[] Wave(Cue cue)
    {
        var samples = Notes[cue].SelectMany(n => Enumerable.Range(0, RATE * n.Ms / 1000).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * n.Hz * i / RATE) * (1 - i * 1000.0 / (RATE * n.Ms))))).ToArray();
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(RATE); w.Write(RATE * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return stream.ToArray();
    }

    /// <summary>Returns whether the cue was played; a new cue cuts the one still playing.</summary>
    public bool Play(Cue cue)
    {
        if (!Enabled) return false;
        try { Stop(); player.Stream = new MemoryStream(Wave(cue)); player.Play(); end.Interval = Notes[cue].Sum(n => n.Ms) + 200; end.Start(); }
        catch { /* No sound device: the game goes on in silence. */ }
        return true;
    }

    public void Stop() { end.Stop(); try { player.Stop(); } catch { } }
    public void Dispose() { Stop(); end.Dispose(); player.Dispose(); }
}
