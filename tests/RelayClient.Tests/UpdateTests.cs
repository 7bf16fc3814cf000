using System.Net;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using PelleVia.Update;
using RelayClient.Startup;

namespace RelayClient.Tests;

/// <summary>
/// The update check and download against an HTTP server on loopback that serves the version file
/// and the installer.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private string _versionFile = "";
    /// <summary>
    /// Switched per test to serve valid JSON under another content type.
    /// </summary>
    private string _versionType = "application/json";

    public UpdateTests()
    {
        _root = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // /version.json returns the current version file; any other path returns the same
        // installer bytes.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                bool version = context.Request.Url!.AbsolutePath == "/version.json";
                var body = Encoding.UTF8.GetBytes(version ? _versionFile : "installer bytes");
                context.Response.ContentType = version ? _versionType : "application/octet-stream";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    private void Serve(string version, string sha256 = "")
    {
        Program.linkVersion = _root + "version.json";
        // The download link points back at this server, so the installer bytes are what gets
        // hashed.
        _versionFile = $"{{\"Version\":\"{version}\",\"ReleaseNotes\":\"notes\",\"Force\":false,\"DownloadUrl\":\"{_root}installer\",\"Sha256\":\"{sha256}\"}}";
    }

    [Fact]
    public async Task Check_ReportsOnlyANewerVersion_AndNoUpdateForANonJsonAnswer()
    {
        Serve("1.0.1");
        // 1.0.1 is newer than the running version, while the same version below is not reported as
        // new.
        var (newer, isNew) = await new UpdateService().CheckAsync();
        Assert.True(isNew);
        Assert.Equal(_root + "installer", newer!.DownloadUrl);

        Serve("1.0.0");
        Assert.False((await new UpdateService().CheckAsync()).IsNewVersion);

        // The body is still valid JSON, so rejecting it rests on the content type alone.
        _versionType = "text/html";
        Assert.Null((await new UpdateService().CheckAsync()).Info);
    }

    [AvaloniaFact]
    public async Task Download_WithAWrongHash_IsDeletedAndReported_AndNoInstallerStarts()
    {
        Serve("9.9.9", sha256: new string('0', 64));
        // The download is saved in the temp folder under a name built from the version.
        var installer = Path.Combine(Path.GetTempPath(), "Setup_RelayClient_9.9.9.exe");
        var dialogs = new List<string>();
        using var stop = new CancellationTokenSource();

        // Answers yes to every dialog.
        var service = new UpdateBackgroundService((message, isConfirm) =>
        {
            dialogs.Add(message);
            return Task.FromResult(true);
        });
        var run = service.StartAsync(stop.Token);

        // The offer comes first, then the report that the hash did not match.
        await TestEnvironment.WaitUntil(() => dialogs.Count == 2);
        Assert.StartsWith("Nouvelle version disponible : 9.9.9", dialogs[0]);
        Assert.StartsWith("Le fichier téléchargé est corrompu", dialogs[1]);
        Assert.False(File.Exists(installer));

        // The service keeps running until stopped, and stopping shows up as cancellation from the
        // StartAsync task; no dialog comes after the report.
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(2, dialogs.Count);
    }

    [AvaloniaFact]
    public async Task Download_WhenInstallIsDeclined_StartsNoInstaller()
    {
        // The hash of exactly the served bytes, so the download is kept.
        Serve("9.9.8", sha256: Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("installer bytes"))));
        var installer = Path.Combine(Path.GetTempPath(), "Setup_RelayClient_9.9.8.exe");
        var dialogs = new List<string>();
        using var stop = new CancellationTokenSource();

        // "Oui" to the offer, "Non" to "Installer maintenant ?".
        var run = new UpdateBackgroundService((message, isConfirm) =>
        {
            dialogs.Add(message);
            return Task.FromResult(dialogs.Count == 1);
        }).StartAsync(stop.Token);

        // Waits for at least two, so a third dialog would still fail the count check below.
        await TestEnvironment.WaitUntil(() => dialogs.Count >= 2);
        Assert.StartsWith("Téléchargement terminé", dialogs[1]);
        Assert.Equal(2, dialogs.Count);
        // Declining leaves the file in place, so the test deletes it itself.
        Assert.True(File.Exists(installer));

        File.Delete(installer);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    public void Dispose() => _listener.Close();
}
