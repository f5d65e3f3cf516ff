using System.Text.Json;

namespace PacienciaAcessivel;

/// <summary>The player's settings, kept as JSON in preferencias.json in AppData.DirectoryPath.</summary>
public sealed class Preferences
{
    public string PlayerName { get; set; } = "Jogador";
    public Level DefaultLevel { get; set; } = Level.Aprendiz;
    public bool AskLevel { get; set; } = true;
    public Variant LastVariant { get; set; } = Variant.Klondike;
    public bool Speak { get; set; } = true;
    public bool Sounds { get; set; } = true;
    public bool GuidedHelp { get; set; }
    public bool CheckUpdates { get; set; }
    public string VoiceId { get; set; } = "";
    public int VoiceRate { get; set; }
    public int VoiceVolume { get; set; } = 100;
    private static string FilePath => Path.Combine(AppData.DirectoryPath, "preferencias.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Preferences Load()
    {
        try { var loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new(); loaded.Normalize(); return loaded; }
        catch { return new(); }
    }

    /// <summary>Throws on failure; both callers show the error.</summary>
    public void Save()
    {
        Directory.CreateDirectory(AppData.DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public Preferences Clone() => (Preferences)MemberwiseClone();

    /// <summary>Brings every field back into the ranges the settings window and Voice accept.</summary>
    public void Normalize()
    {
        PlayerName = (PlayerName ?? "").Trim();
        if (PlayerName.Length > 80) PlayerName = PlayerName.Substring(0, 80).Trim();
        if (PlayerName.Length == 0) PlayerName = "Jogador";
        VoiceId ??= "";
        VoiceRate = Math.Clamp(VoiceRate, -10, 10);
        VoiceVolume = Math.Clamp(VoiceVolume, 0, 100);
        if (!Enum.IsDefined(DefaultLevel)) DefaultLevel = Level.Aprendiz;
        if (!Enum.IsDefined(LastVariant)) LastVariant = Variant.Klondike;
    }
}
