using System.Globalization;
using System.Runtime.CompilerServices;

namespace PacienciaAcessivel;

/// <summary>
/// Help for every window: the context each one registers (voice, manual topic and the Hard
/// predicate), F1 on the windows it attaches, and the modal manual window.
/// </summary>
public static class Manual
{
    public sealed class HelpContext(Voice voice, string topic, Func<bool> hard) { public Voice Voice => voice; public string Topic => topic; public Func<bool> Hard => hard; }
    /// <summary>Weak keys, so a closed window's context goes with it.</summary>
    private static readonly ConditionalWeakTable<Form, HelpContext> contexts = new();

    /// <summary>Records the context and makes F1 open the manual at the topic.</summary>
    public static void Attach(Form form, Voice voice, string topic, Func<bool> hard)
    {
        Configure(form, voice, topic, hard);
        OnF1(form, () => Open(form, voice, topic));
    }

    /// <summary>
    /// F1 through the form's key preview: under Mono, the form's HelpRequested doesn't fire while
    /// one of its controls has focus.
    /// </summary>
    private static void OnF1(Form form, Action action) { form.KeyPreview = true; form.KeyDown += (_, e) => { if (e.KeyCode != Keys.F1) return; e.Handled = e.SuppressKeyPress = true; action(); }; }

    /// <summary>Records the context only: the main window handles its own F1.</summary>
    public static void Configure(Form form, Voice voice, string topic, Func<bool> hard) { contexts.Remove(form); contexts.Add(form, new(voice, topic, hard)); }

    public static HelpContext? Context(Control control) => control.FindForm() is { } form && contexts.TryGetValue(form, out var context) ? context : null;

    public static void SpeakFocus(Control control, Voice voice) => ControlGuidance.Attach(control, voice);

    /// <summary>Shows the manual at the topic; a key no topic has opens the first one.</summary>
    public static void Open(Form owner, Voice voice, string topic)
    {
        using Font font = new("Segoe UI", 11f);
        using Form form = new() { Text = "Manual do Paciência Acessível", Width = 900, Height = 600, StartPosition = FormStartPosition.CenterParent, Font = font };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var search = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Buscar no manual" };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, DisplayMember = nameof(HelpTopic.Title), AccessibleName = "Tópicos do manual" };
        var content = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Conteúdo do tópico" };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var read = new Button { Text = "Ler tópico", AutoSize = true };
        var close = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(read); buttons.Controls.Add(close);
        // Added in Tab order: search, list, content, buttons.
        layout.Controls.Add(new Label { Text = "&Buscar no manual:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); layout.Controls.Add(search, 1, 0);
        layout.Controls.Add(list, 0, 1); layout.Controls.Add(content, 1, 1); layout.Controls.Add(buttons, 0, 2); layout.SetColumnSpan(buttons, 2);
        form.Controls.Add(layout); form.CancelButton = close;
        void Read() { if (list.SelectedItem is HelpTopic shown) voice.Say(shown.Title + ". " + shown.Text); }
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is not HelpTopic shown) return; content.Text = shown.Text; if (list.Focused) voice.Say(shown.Title); };
        // Matches ignore case and accents, so "configuracoes" finds "Configurações".
        search.TextChanged += (_, _) =>
        {
            bool Has(string text) => CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, search.Text.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
            list.Items.Clear(); content.Text = "";
            foreach (var candidate in HelpTopic.All) if (Has(candidate.Title) || Has(candidate.Text)) list.Items.Add(candidate);
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            voice.Say(list.Items.Count == 0 ? "Nenhum tópico encontrado." : $"{list.Items.Count} tópico(s) encontrado(s).");
        };
        list.Items.AddRange(HelpTopic.All); list.SelectedIndex = Math.Max(0, Array.FindIndex(HelpTopic.All, t => t.Key == topic));
        read.Click += (_, _) => Read();
        // The manual keeps the owner's Hard predicate. It records its context without Attach, so F1
        // here rereads the topic instead of opening a second manual.
        Configure(form, voice, topic, Context(owner)?.Hard ?? (() => false)); SpeakFocus(form, voice);
        OnF1(form, () => { content.Focus(); Read(); });
        form.Shown += (_, _) => { content.Focus(); Read(); };
        form.ShowDialog(owner);
    }
}
