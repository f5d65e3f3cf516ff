using System.Runtime.InteropServices;

namespace PacienciaAcessivel;

/// <summary>Decides at start whether native speech may talk over a running screen reader.</summary>
public static class AccessibilitySession
{
    private const uint SPI_GETSCREENREADER = 0x0046;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint update);

    /// <summary>Asks Windows whether a screen reader runs; false where the call doesn't exist.</summary>
    public static bool ScreenReaderActive()
    {
        try { var active = false; return SystemParametersInfo(SPI_GETSCREENREADER, 0, ref active, 0) && active; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>Speech starts on only when saved on and no reader runs.</summary>
    public static bool InitialSpeech(bool saved, bool readerActive) => saved && !readerActive;
}
