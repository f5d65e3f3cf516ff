/*
 * Checks for, downloads and verifies an application update, then offers it in an accessible
 * window. UpdateClient.Fetch tries the main server and then the mirror for a JSON manifest of at
 * most 1 MiB, deserializes it and validates it, and IsNewer compares its version with the built-in
 * one. Download streams the installer from the same two servers into a fresh temporary folder and
 * keeps it only when its length and SHA-256 match the manifest, while InstallArguments builds the
 * installer's command line. UpdateWindow runs Download from a button, reports progress by bar and
 * voice, and closes with OK and InstallerPath set only after a validated download; closing the
 * window cancels a running download.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PacienciaAcessivel;

public sealed class UpdateClient(HttpClient http)
{
    public const string ProductId = "ExampleMaker.PacienciaAcessivel";
    /// <summary>
    /// The version IsNewer compares each manifest against.
    /// </summary>
    public const string CurrentVersion = "2.0.1";
    /// <summary>PACIENCIA_UPDATE_MAIN and PACIENCIA_UPDATE_MIRROR, read once, point the client at other servers.</summary>
    public static readonly string MainServer = Environment.GetEnvironmentVariable("PACIENCIA_UPDATE_MAIN") ?? "https://download.example/";
    public static readonly string MirrorServer = Environment.GetEnvironmentVariable("PACIENCIA_UPDATE_MIRROR") ?? "https://mirror.example/";
    /// <summary>
    /// Both names are appended directly to a server base URL, so each base URL, including those
    /// from the environment, must end with a slash.
    /// </summary>
    public const string InstallerName = "PacienciaAcessivel-Setup.exe";
    public const string ManifestName = "PacienciaAcessivel-Novidades.json";
    /// <summary>
    /// Version.Parse compares numerically and throws on a malformed string, so "2.0.10" counts as
    /// newer than "2.0.1".
    /// </summary>
    public static bool IsNewer(UpdateManifest manifest) => Version.Parse(manifest.Version) > Version.Parse(CurrentVersion);
    /// <summary>
    /// Each server gets its own 12-second timeout linked to the caller's token, and a failing
    /// server only adds its message before the mirror is tried. The exception filter lets errors
    /// through once the caller has cancelled, so cancellation ends the loop instead of moving on to
    /// the mirror.
    /// </summary>
    public async Task<UpdateManifest> Fetch(CancellationToken cancellation = default)
    {
        var errors = new List<string>();
        foreach (var server in new[] { MainServer, MirrorServer })
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                using var response = await http.GetAsync(server + ManifestName, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                _ = response.EnsureSuccessStatusCode();
                // A declared Content-Length over 1 MiB is rejected before any body is read. The
                // check inside the loop applies the same cap when the header is absent or
                // understates the body.
                if (response.Content.Headers.ContentLength > 1_048_576) throw new InvalidDataException("Manifesto muito grande.");
                using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var memory = new MemoryStream();
                var buffer = new byte[8192];
                int count;
                while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    if (memory.Length + count > 1_048_576) throw new InvalidDataException("Manifesto muito grande.");
                    await memory.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
                // Property names match regardless of case. A JSON literal null deserializes to
                // null and becomes an error, which sends Fetch on to the mirror.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(memory.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Manifesto vazio.");
                manifest.Validate();
                return manifest;
            }
            catch (Exception error) when (!cancellation.IsCancellationRequested) { errors.Add(error.Message); }
        }
        // Reached only when both servers failed; the per-server messages are joined with "; ".
        throw new IOException("Não foi possível consultar os dois servidores. Os arquivos podem ainda não ter sido publicados. " + string.Join("; ", errors));
    }
    /// <summary>
    /// Every call gets its own GUID-named temporary folder. Bytes are written to download.partial
    /// and renamed to the installer name only after they pass the checks, so the returned path
    /// holds only a verified file.
    /// </summary>
    public async Task<string> Download(UpdateManifest manifest, IProgress<(long done,long total)>? progress, CancellationToken cancellation)
    {
        manifest.Validate();
        var directory = Path.Combine(Path.GetTempPath(), "PacienciaAcessivel-Atualizacao-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var partial = Path.Combine(directory, "download.partial");
        var final = Path.Combine(directory, InstallerName);
        var errors = new List<string>();
        foreach (var server in new[] { MainServer, MirrorServer })
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromMinutes(8));
                using var response = await http.GetAsync(server + InstallerName, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                _ = response.EnsureSuccessStatusCode();
                // A declared length that differs from the manifest size is rejected before the
                // body is read. When the header is absent, only the running total checks the size.
                if (response.Content.Headers.ContentLength is { } expected && expected != manifest.Size) throw new InvalidDataException("Tamanho anunciado não corresponde ao manifesto.");
                using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The 80 KiB buffer size is also the FileStream buffer size, and the final
                // argument opens the file for asynchronous writes.
                long total = 0; var buffer = new byte[80 * 1024]; int count;
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
                    while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
                    {
                        total += count;
                        // The check runs before the chunk is written, so the partial file never
                        // grows past manifest.Size.
                        if (total > manifest.Size) throw new InvalidDataException("Download excedeu o tamanho esperado.");
                        hash.AppendData(buffer, 0, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                        progress?.Report((total, manifest.Size));
                    }
                // The output stream has already been closed by its using block here. The hash
                // covers exactly the written bytes, and FixedTimeEquals returns false when the
                // lengths differ. The file is moved only when both the total and the hash match.
                if (total != manifest.Size || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(manifest.Sha256))) throw new InvalidDataException("Download incompleto ou SHA-256 incorreto. O arquivo não será executado.");
                File.Move(partial, final);
                return final;
            }
            catch (Exception error) when (!cancellation.IsCancellationRequested)
            {
                // Removes the failed attempt's partial file before the next server is tried.
                errors.Add(error.Message); if (File.Exists(partial)) File.Delete(partial);
            }
            finally { if (cancellation.IsCancellationRequested && File.Exists(partial)) File.Delete(partial); }
        }
        // Reached after both servers failed; removes the temporary folder and anything left in it.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        throw new IOException("Não foi possível baixar e validar a atualização nos dois servidores. " + string.Join("; ", errors));
    }
    /// <summary>
    /// Rejects any quote because the folder is wrapped in quotes, and trims trailing slashes, so
    /// "C:\Jogos\" becomes "C:\Jogos". A bare drive like "D:\" becomes "D:" and then "D:\.", so the
    /// value never ends in a backslash before the closing quote. For example, ("D:\", true, true)
    /// gives /CURRENTUSER /PORTABLE=1 /TARGETDIR="D:\." /DIR="D:\.", because portable always
    /// selects /CURRENTUSER.
    /// </summary>
    public static string InstallArguments(string directory, bool portable, bool allUsers)
    {
        if (directory.Contains('"', StringComparison.Ordinal)) throw new ArgumentException("Pasta inválida.");
        directory = directory.TrimEnd('\\', '/');
        if (directory.EndsWith(':')) directory += "\\.";
        return (portable || !allUsers ? "/CURRENTUSER " : "/ALLUSERS ") + (portable ? "/PORTABLE=1 " : "") +
            $"/TARGETDIR=\"{directory}\" /DIR=\"{directory}\"";
    }
}
/// <summary>
/// Only the install button closes the window with OK, and it is enabled only after Download
/// returns, so an OK result means InstallerPath is set.
/// </summary>
public sealed class UpdateWindow : Form
{
    public string? InstallerPath { get; private set; }
    /// <summary>
    /// Cancelled on FormClosing, which stops a running download.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    public UpdateWindow(UpdateClient client, UpdateManifest manifest, Voice voice, Func<bool> hard)
    {
        Text = "Atualização disponível — " + manifest.Version; Width = 740; Height = 500; StartPosition = FormStartPosition.CenterParent;
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
        // Row 0, the notes box, takes all the remaining height, and the other four rows size to
        // their content.
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); for (var i = 0; i < 4; i++) t.RowStyles.Add(new RowStyle());
        var text = new TextBox { Text = $"Versão instalada: {UpdateClient.CurrentVersion}. Nova versão: {manifest.Version}.\r\n\r\n{manifest.Notes}\r\n\r\nO download será conferido por tamanho e SHA-256. Antes de instalar, será oferecido salvar a partida. Pode haver uma solicitação de autorização do Windows para instalações para todos.", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AccessibleName = "Novidades e instruções de atualização" };
        var status = new Label { Text = "Pronto para baixar.", AutoSize = true, Dock = DockStyle.Fill }; var progress = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100, AccessibleName = "Progresso do download" };
        var servers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "Servidor para download manual" }; servers.Items.AddRange(new object[] { "Servidor principal", "Servidor alternativo Intervox" }); servers.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; var download = new Button { Text = "Baixar atualização", AutoSize = true }; var install = new Button { Text = "Instalar atualização", AutoSize = true, Enabled = false }; var copy = new Button { Text = "Copiar link", AutoSize = true }; var browser = new Button { Text = "Baixar no navegador", AutoSize = true }; var close = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Builds the manual-download URL from the combo box, where index 1 selects the mirror.
        string Server() => (servers.SelectedIndex == 1 ? UpdateClient.MirrorServer : UpdateClient.MainServer) + UpdateClient.InstallerName;
        copy.Click += (_, _) => { try { Clipboard.SetText(Server()); status.Text = "Link copiado."; voice.Say(status.Text); } catch (Exception error) { AppDialogs.Show(this, error.Message, "Copiar link"); } };
        browser.Click += (_, _) => { try { _ = Process.Start(new ProcessStartInfo(Server()) { UseShellExecute = true }); } catch (Exception error) { AppDialogs.Show(this, error.Message, "Navegador"); } };
        download.Click += async (_, _) =>
        {
            // Disabling the button prevents a second download from starting in parallel; it is
            // re-enabled only after an error.
            download.Enabled = false; status.Text = "Baixando atualização. Você pode fechar para cancelar."; voice.Say(status.Text);
            // Speech only fires when the percentage enters a new quarter (0, 25, 50, 75, 100), so
            // the screen reader is not flooded; the bar value is clamped to the 0–100 range.
            // Reports still queued once the download is validated only move the bar, so the validated status stays.
            var announced = -1; var p = new Progress<(long,long)>(p => { if (IsDisposed) return; var percent = (int)(p.Item1 * 100 / p.Item2); progress.Value = Math.Clamp(percent, 0, 100); if (install.Enabled) return; status.Text = $"Download: {percent}%."; var bucket = percent / 25; if (bucket != announced) { announced=bucket; voice.Say(status.Text); } });
            // Download can finish after the window has closed, so IsDisposed is checked before any
            // control is touched. With 3,000,000 of 12,000,000 bytes done, the progress handler
            // gets 25 percent, which is bucket 1 and is spoken once.
            try { InstallerPath = await client.Download(manifest, p, cancellation.Token); if (IsDisposed) return; install.Enabled = true; status.Text = "Download validado. Ative Instalar atualização para continuar."; voice.Say(status.Text); install.Focus(); }
            catch(OperationCanceledException) { }
            catch(Exception error) { if (!IsDisposed) { status.Text = error.Message; voice.Say(status.Text); download.Enabled=true; } }
        };
        // Setting DialogResult before Close makes ShowDialog return OK to the caller.
        install.Click += (_, _) => { DialogResult=DialogResult.OK; Close(); };
        foreach (var b in new[] { download, install, copy, browser, close }) buttons.Controls.Add(b);
        t.Controls.Add(text, 0, 0); t.Controls.Add(status, 0, 1); t.Controls.Add(progress, 0, 2); t.Controls.Add(servers, 0, 3); t.Controls.Add(buttons, 0, 4); Controls.Add(t); CancelButton = close;
        // When the window appears, focus goes to the notes and their full text is read aloud once.
        Manual.Attach(this, voice, "atualizacoes", hard); Manual.SpeakFocus(this, voice); Shown += (_,_) => { text.Focus(); voice.Say(text.Text); }; FormClosing += (_,_) => cancellation.Cancel();
    }
}
