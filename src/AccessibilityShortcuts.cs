namespace PacienciaAcessivel;

/// <summary>
/// Application-wide F2 (native speech) and F4 (guided help), so both work in every window; the
/// keys are consumed.
/// </summary>
public sealed class AccessibilityShortcuts(Action toggleSpeech, Action toggleGuidedHelp) : IMessageFilter
{
    private const int WM_KEYDOWN = 0x100;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_KEYDOWN) return false;
        var key = (Keys)(m.WParam.ToInt64() & 0xFFFF);
        if (key == Keys.F2) toggleSpeech();
        else if (key == Keys.F4) toggleGuidedHelp();
        else return false;
        return true;
    }
}
