/*
 * Speaks text through the SAPI SpVoice COM object on a dedicated background STA thread. Say drops
 * any pending text before queueing new text. The worker purges current speech before speaking each
 * item asynchronously, so newer text cuts off older speech. Voice id, rate and volume are volatile
 * fields that the worker reads for each item, and it looks up the voice token again only when the
 * selected id changes. AvailableVoices lists installed voices on its own short-lived STA thread
 * and gives up after three seconds.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PacienciaAcessivel;

public sealed class Voice : IDisposable
{
    private readonly Thread worker;
    private readonly BlockingCollection<string> queue = new(new ConcurrentQueue<string>());
    private volatile bool enabled = true;
    private volatile string voiceId = "";
    private volatile int rate;
    private volatile int volume = 100;
    /// <summary>
    /// Turning speech off drains pending text and queues an empty string, which wakes the worker so
    /// it purges current speech and then skips the blank item.
    /// </summary>
    public bool Enabled { get => enabled; set { enabled = value; if (!value && !queue.IsAddingCompleted) { while (queue.TryTake(out _)) { } queue.TryAdd(""); } } }
    public bool SuppressedForReader { get; set; }

    public void Configure(Preferences p)
    {
        // Speech stays off while SuppressedForReader is set, whatever the preferences say; the
        // flag is read only at this call.
        voiceId = p.VoiceId; rate = p.VoiceRate; volume = p.VoiceVolume; Enabled = p.Speak && !SuppressedForReader;
    }

    public Voice()
    {
        // SAPI (SpVoice) needs a dedicated STA apartment.
        worker = new Thread(Run) { IsBackground = true, Name = "Fala nativa SAPI" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// Releases COM wrappers fully and leaves non-COM objects, such as instances of the reflection
    /// fallback type, untouched.
    /// </summary>
    private static void Release(object? o) { if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }

    /// <summary>Where COM activation is not available (Mono), the loaded type marked [ProgId("SAPI.SpVoice")] stands in.</summary>
    private static Type? SpVoiceType()
    {
        try { return Type.GetTypeFromProgID("SAPI.SpVoice"); }
        catch (NotImplementedException) { return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).FirstOrDefault(t => Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)) is ProgIdAttribute { Value: "SAPI.SpVoice" }); }
    }

    public static VoiceChoice[] AvailableVoices()
    {
        VoiceChoice[] result = Array.Empty<VoiceChoice>();
        var probe = new Thread(() =>
        {
            object? voice = null, voices = null;
            try
            {
                var t = SpVoiceType();
                if (t is null) return;
                voice = Activator.CreateInstance(t);
                dynamic v = voice!;
                voices = v.GetVoices();
                dynamic all = voices!;
                var items = new List<VoiceChoice>();
                for (int i = 0; i < (int)all.Count; i++) { object item = all.Item(i); try { dynamic token = item; items.Add(new VoiceChoice((string)token.Id, (string)token.GetDescription())); } finally { Release(item); } }
                result = items.ToArray();
            }
            catch { }
            finally { Release(voices); Release(voice); }
        }) { IsBackground = true };
        probe.SetApartmentState(ApartmentState.STA);
        probe.Start();
        // Empty if the probe fails or takes longer than three seconds; result is read only after a
        // successful Join.
        return probe.Join(3000) ? result : Array.Empty<VoiceChoice>();
    }

    public void Say(string text)
    {
        if (!Enabled || queue.IsAddingCompleted) return;
        while (queue.TryTake(out _)) { }
        queue.TryAdd(text);
    }

    private void Run()
    {
        object? voice = null, original = null;
        string? appliedVoice = null;
        const int PURGE_BEFORE_SPEAK = 2, SPEAK_ASYNC = 1;
        try
        {
            var t = SpVoiceType();
            if (t is not null) { voice = Activator.CreateInstance(t); original = ((dynamic)voice!).Voice; }
            // Blocks until text arrives and ends once Dispose calls CompleteAdding.
            foreach (var text in queue.GetConsumingEnumerable())
            {
                // Items are still consumed without a voice object, so the queue never backs up.
                if (voice is null) continue;
                try {
                dynamic v = voice; v.Speak("", PURGE_BEFORE_SPEAK);
                if (!Enabled || string.IsNullOrWhiteSpace(text)) continue;
                var selected = voiceId;
                if (appliedVoice != selected)
                {
                    // Resetting to the original voice first means an empty or unmatched id falls
                    // back to the default voice.
                    v.Voice = original;
                    if (!string.IsNullOrEmpty(selected))
                    {
                        object? voices = null;
                        try { voices = v.GetVoices(); dynamic all = voices!; for (int i = 0; i < (int)all.Count; i++) { object item = all.Item(i); try { dynamic token = item; if ((string)token.Id == selected) { v.Voice = token; break; } } finally { Release(item); } } }
                        finally { Release(voices); }
                    }
                    // Recorded even when no token matched, so the lookup does not repeat for every
                    // item.
                    appliedVoice = selected;
                }
                // Out-of-range settings are clamped: rate 15 becomes 10, volume -5 becomes 0.
                v.Rate = Math.Clamp(rate, -10, 10);
                v.Volume = Math.Clamp(volume, 0, 100);
                v.Speak(text, SPEAK_ASYNC);
                } catch { }
            }
        }
        catch { }
        finally { Release(original); Release(voice); }
    }

    /// <summary>
    /// Disabling posts the purge signal before adding is closed; the join waits at most 500 ms, and
    /// the background thread will not keep the process alive.
    /// </summary>
    public void Dispose() { Enabled = false; if (!queue.IsAddingCompleted) queue.CompleteAdding(); worker.Join(500); }
}

/// <summary>An installed voice: the token id that Voice applies and the name the settings list shows.</summary>
public sealed record VoiceChoice(string Id, string Name);
