namespace PacienciaAcessivel;

/// <summary>
/// Where the player's data lives: a folder "Dados" beside the program when a file portable.txt
/// sits there, else the user's local application data.
/// </summary>
public static class AppData
{
    public static bool Portable => File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"));
    public static string DirectoryPath => Portable
        ? Path.Combine(AppContext.BaseDirectory, "Dados")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PacienciaAcessivel");
}
