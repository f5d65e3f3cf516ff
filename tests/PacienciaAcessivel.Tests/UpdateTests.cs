/*
 * Tests UpdateClient's manifest fetch, its checked installer download, its version comparison and
 * its installer arguments. The static initializer picks a free loopback port and starts one
 * HttpListener serving the static files dictionary, keyed by request path without the leading
 * slash. The main server is set to the "fora/" path, which has no entries, so every request there
 * gets 404. Each test instance clears files, so a test only sees the entries it adds. Manifest
 * builds a manifest for a given size, with the SHA-256 of the given bytes written as upper-case
 * hex without dashes.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PacienciaAcessivel;
using Xunit;

/// <summary>
/// Runs UpdateClient against one loopback HttpListener, set in the server settings before
/// UpdateClient reads them: the main server's address answers 404 for everything, so each call
/// must fall back to the mirror, which serves the entries of files.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    static readonly byte[] Installer = [1, 2, 3, 4, 5];
    static readonly Dictionary<string, byte[]> files = [];
    static readonly HttpListener listener = Start();
    readonly HttpClient http = new();
    readonly UpdateClient client;

    public UpdateTests() { files.Clear(); client = new(http); }
    static HttpListener Start()
    {
        // Binding port 0 lets the system choose a free port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var root = $"http://127.0.0.1:{port}/"; var server = new HttpListener(); server.Prefixes.Add(root); server.Start();
        Environment.SetEnvironmentVariable("PACIENCIA_UPDATE_MAIN", root + "fora/"); Environment.SetEnvironmentVariable("PACIENCIA_UPDATE_MIRROR", root);
        // Background loop with no exit that runs for the life of the test process and answers each
        // request in turn.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await server.GetContextAsync(); var response = context.Response;
                // ContentLength64 is set before the body is written, as HttpListener requires.
                if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body)) { response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); }
                else response.StatusCode = 404;
                response.Close();
            }
        });
        return server;
    }
    public void Dispose() => http.Dispose();
    static UpdateManifest Manifest(long size, byte[] hashed) => new() { ProductId = UpdateClient.ProductId, Version = "2.0.10", Size = size, Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(hashed)).Replace("-", ""), Notes = "Novidades" };
    static string[] Folders() => Directory.GetDirectories(Path.GetTempPath(), "PacienciaAcessivel-Atualizacao-*");

    [Fact]
    public async Task FetchFallsBackToTheMirror()
    {
        // The mirror equals the listener's own prefix, which confirms the environment variable was
        // read.
        Assert.Equal(listener.Prefixes.Single(), UpdateClient.MirrorServer);
        files[UpdateClient.ManifestName] = JsonSerializer.SerializeToUtf8Bytes(Manifest(Installer.Length, Installer));
        Assert.Equal("Novidades", (await client.Fetch()).Notes);
    }

    [Fact]
    public async Task FetchFailsWhenNoServerAnswers() => await Assert.ThrowsAsync<IOException>(() => client.Fetch());

    [Fact]
    public async Task DownloadReturnsACheckedInstaller()
    {
        files[UpdateClient.InstallerName] = Installer;
        // Null and default are passed for the last two arguments. The file must come back under
        // InstallerName with exactly the served bytes.
        var path = await client.Download(Manifest(Installer.Length, Installer), null, default);
        Assert.Equal(UpdateClient.InstallerName, Path.GetFileName(path)); Assert.Equal(Installer, File.ReadAllBytes(path));
        // The download's own folder is removed so later Folders comparisons start clean.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Theory]
    [InlineData(6, false)]
    [InlineData(5, true)]
    public async Task DownloadRefusesAWrongSizeOrHashAndLeavesNoFile(long size, bool wrongHash)
    {
        files[UpdateClient.InstallerName] = Installer; var before = Folders();
        await Assert.ThrowsAsync<IOException>(() => client.Download(Manifest(size, wrongHash ? [9] : Installer), null, default));
        // A refused download must not leave a new PacienciaAcessivel-Atualizacao-* folder in the
        // temp directory.
        Assert.Equal(before, Folders());
    }

    [Fact]
    public void IsNewerComparesVersionNumbers()
    {
        // "2.0.10" counts as newer and "2.0.1" does not, which points to a numeric, part-by-part
        // comparison: as plain strings, "2.0.10" would sort before "2.0.9".
        Assert.True(UpdateClient.IsNewer(new() { Version = "2.0.10" })); Assert.False(UpdateClient.IsNewer(new() { Version = "2.0.1" }));
    }

    [Fact]
    public void InstallArgumentsForPortableAndForAllUsers()
    {
        // A trailing backslash is dropped from the folder. The portable case adds /CURRENTUSER
        // /PORTABLE=1, and the folder is quoted in both /TARGETDIR and /DIR.
        Assert.Equal(@"/CURRENTUSER /PORTABLE=1 /TARGETDIR=""C:\Jogos"" /DIR=""C:\Jogos""", UpdateClient.InstallArguments(@"C:\Jogos\", true, true));
        // A bare "D:" becomes "D:\.", a path to the drive's root, and the all-users case uses
        // /ALLUSERS with no portable switch.
        Assert.Equal(@"/ALLUSERS /TARGETDIR=""D:\."" /DIR=""D:\.""", UpdateClient.InstallArguments("D:", false, true));
    }
}
