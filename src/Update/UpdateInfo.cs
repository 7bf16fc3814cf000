namespace RelayClient.Update;

/// <summary>
/// Content of the remote version file.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";

    public string ReleaseNotes { get; set; } = "";

    public bool Force { get; set; }

    public string DownloadUrl { get; set; } = "";

    public string? Sha256 { get; set; }
}
