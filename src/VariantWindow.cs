/*
 * Builds step one of a new game as a modal form: a list of variant names, a read-only box with the
 * rules of the one selected, and Next and Cancel buttons. Next stores the selected index as a
 * Variant in SelectedVariant and closes with OK. Cancel closes through its DialogResult. F1 opens
 * the manual at the "modalidades" topic, and the window's focus and selection changes go to the
 * voice.
 */
namespace PacienciaAcessivel;

/// <summary>Step 1 of Novo jogo: the variant, with the rules of the one chosen beside it.</summary>
public sealed class VariantWindow : Form
{
    public Variant SelectedVariant { get; private set; }
    public VariantWindow(Variant preferred, Voice voice, Func<bool> hard)
    {
        Text = "Novo jogo — 1 de 2: modalidade"; Width = 640; Height = 420;
        StartPosition = FormStartPosition.CenterParent;
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15) };
        var choices = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 430,
            AccessibleName = "Modalidade da paciência"
        };
        foreach (var variant in Enum.GetValues<Variant>()) choices.Items.Add(VariantRules.Name(variant));
        // The preset index is the enum value itself, which only holds because the loop above adds
        // the names in Variant declaration order.
        choices.SelectedIndex = (int)preferred;
        layout.Controls.Add(new Label { Text = "Escolha a modalidade da paciência:", AutoSize = true });
        layout.Controls.Add(choices);
        // Tab from the combo reaches the rules, which follow the combo.
        var rules = new TextBox { Text = VariantLessons.Rules(preferred), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 570, Height = 190, AccessibleName = "Regras da modalidade" };
        layout.Controls.Add(rules);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var next = new Button { Text = "Próximo: nível", AutoSize = true };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The cast assumes the combo order matches the Variant enum, as LevelWindow does for Level.
        next.Click += (_, _) => { SelectedVariant = (Variant)choices.SelectedIndex; DialogResult = DialogResult.OK; Close(); };
        buttons.Controls.Add(next); buttons.Controls.Add(cancel); layout.Controls.Add(buttons); Controls.Add(layout);
        AcceptButton = next; CancelButton = cancel;
        Manual.Attach(this, voice, "modalidades", hard);
        Manual.SpeakFocus(this, voice);
        // Focus starts on the combo, the control the window asks about.
        Shown += (_, _) => choices.Focus();
        // Each change swaps in the chosen variant's rules and speaks its shown name; choosing
        // Pyramid says "Pirâmide", as VariantRules.Name gives.
        choices.SelectedIndexChanged += (_, _) => { rules.Text = VariantLessons.Rules((Variant)choices.SelectedIndex); voice.Say(choices.Text); };
    }
}
