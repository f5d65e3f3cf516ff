/*
 * Shows a message in a modal form instead of a standard message box, in a read-only multiline text
 * box that can be scrolled and read. The buttons follow the MessageBoxButtons argument. When the
 * owner has a help context, the form also gets manual help and focus speech, and the message is
 * spoken aloud.
 */
namespace PacienciaAcessivel;
public static class AppDialogs
{
    public static DialogResult Show(Form owner, string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        using Font font = new("Segoe UI", 11);
        using Form form = new() { Text = title, Width = 650, Height = 350, StartPosition = FormStartPosition.CenterParent, Font = font };
        TextBox text = new() { Text = message, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AccessibleName = title };
        // YesNo gives the Sim and Não buttons, and any other value gives only OK; the OK or Não
        // button becomes the CancelButton, so Escape returns OK or No.
        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, AutoSize = true }; foreach ((string caption, DialogResult result) in buttons == MessageBoxButtons.YesNo ? new[] { ("Sim", DialogResult.Yes), ("Não", DialogResult.No) } : new[] { ("OK", DialogResult.OK) }) { Button button = new() { Text = caption, DialogResult = result, AutoSize = true }; panel.Controls.Add(button); if (result == DialogResult.OK || result == DialogResult.No) form.CancelButton = button; }
        form.Controls.Add(text); form.Controls.Add(panel);
        // Help and speech are set up only when Manual.Context returns a context; on Shown, focus
        // moves to the text before the message is spoken.
        Manual.HelpContext help = Manual.Context(owner); if (help != null) { Manual.Attach(form, help.Voice, help.Topic, help.Hard); Manual.SpeakFocus(form, help.Voice); form.Shown += (_, _) => { text.Focus(); help.Voice.Say(message); }; }
        return form.ShowDialog(owner);
    }
}
