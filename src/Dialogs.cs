/*
 * Defines two small modal windows that read their own text aloud when they open. TextDialog shows
 * read-only multiline text with one Close button. DecisionDialog asks whether to save unsaved
 * changes and returns Yes, No or Cancel through DialogResult. Both register with Manual and call
 * Manual.SpeakFocus before they are shown.
 */
namespace PacienciaAcessivel;

public sealed class TextDialog : Form
{
    public TextDialog(string title, string content, Voice voice, string topic, Func<bool> hard)
    {
        Text = title; Width = 730; Height = 470; StartPosition = FormStartPosition.CenterParent;
        // The form creates its own Font, so it disposes that Font itself when the form is
        // disposed.
        Font = new Font("Segoe UI", 11f); Disposed += (_, _) => Font.Dispose();
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = content, AccessibleName = title };
        var close = new Button { Text = "Fechar", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
        // The Close button is both accept and cancel, so Enter and Escape both close the dialog
        // with OK.
        Controls.Add(text); Controls.Add(close); CancelButton = close; AcceptButton = close;
        Manual.Attach(this, voice, topic, hard);
        Manual.SpeakFocus(this, voice);
        // Focus first, then the whole text is read.
        Shown += (_, _) => { text.Focus(); voice.Say(content); };
    }
}

public sealed class DecisionDialog : Form
{
    public DecisionDialog(string title, Voice voice, Func<bool> hard)
    {
        Text = title; Width = 600; Height = 210; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        var message = new Label { Text = "A partida atual tem alterações. Deseja salvá-la antes de continuar?", Dock = DockStyle.Fill, Padding = new Padding(16), AutoSize = false };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60 };
        (string Text, DialogResult Result)[] choices = [("Salvar e continuar", DialogResult.Yes), ("Continuar sem salvar", DialogResult.No), ("Cancelar", DialogResult.Cancel)];
        foreach (var choice in choices)
        {
            var button = new Button { Text = choice.Text, AutoSize = true, DialogResult = choice.Result };
            buttons.Controls.Add(button);
            // Only Cancel is wired to Escape; no accept button is set, so Enter presses whichever
            // button has focus.
            if (choice.Result == DialogResult.Cancel) CancelButton = button;
        }
        Controls.Add(message); Controls.Add(buttons);
        Manual.Attach(this, voice, "salvar", hard);
        Manual.SpeakFocus(this, voice);
        Shown += (_, _) => voice.Say(message.Text);
    }
}
