namespace PacienciaAcessivel;
// PLACEHOLDER - replaced by the Manual helper
public static class Manual
{
    public sealed class HelpContext(Voice voice, string topic, Func<bool> hard) { public Voice Voice => voice; public string Topic => topic; public Func<bool> Hard => hard; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, HelpContext> contexts = new();
    public static void Attach(Form form, Voice voice, string topic, Func<bool> hard) => Configure(form, voice, topic, hard);
    public static void Configure(Form form, Voice voice, string topic, Func<bool> hard) { contexts.Remove(form); contexts.Add(form, new HelpContext(voice, topic, hard)); }
    public static HelpContext? Context(Control control) => control.FindForm() is Form f && contexts.TryGetValue(f, out var c) ? c : null;
    public static void SpeakFocus(Control control, Voice voice) => ControlGuidance.Attach(control, voice);
    public static void Open(Form owner, Voice voice, string topic) { }
}
public sealed class HelpTopic { public string Title { get; set; } = ""; }
public sealed class VariantWindow : Form
{
    public Variant SelectedVariant { get; private set; }
    public VariantWindow(Variant preferred, Voice voice, Func<bool> hard) { SelectedVariant = preferred; }
}
