using System.Runtime.CompilerServices;
using System.Windows.Forms.Automation;

namespace PacienciaAcessivel;

/// <summary>A status label whose Notify hands its text to a screen reader as a UI Automation notification.</summary>
public sealed class NotificationLabel : Label
{
    public void Notify(string message)
    {
        try { Raise(this, message); }
        catch { /* Where UI Automation is missing, the label text is still there to read. */ }
    }

    /// <summary>
    /// Kept in a method of its own: where the automation types don't exist (Mono), the method fails
    /// as a whole when first compiled, and the exception reaches the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Raise(Control control, string text) =>
        control.AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other, AutomationNotificationProcessing.CurrentThenMostRecent, text);
}
