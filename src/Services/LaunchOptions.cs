namespace JalveLia.Services;

/// <summary>
/// Progress of a launch step such as the Java download; Percent runs from 0 to 100.
/// </summary>
public readonly record struct LaunchProgressInfo(string Stage, double Percent, string Message);

/// <summary>
/// Everything GameLauncher.Launch needs; it clamps memory and window size in place.
/// </summary>
public sealed class LaunchOptions
{
    public string VersionId { get; set; } = "";
    public string GameDir { get; set; } = "";
    public string JavaPath { get; set; } = "";
    public int JavaMajor { get; set; }
    public int MemoryMb { get; set; } = 4096;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Fullscreen { get; set; }
    public string JvmArgs { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string Xuid { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string UserType { get; set; } = "msa";
    public bool AutoConnect { get; set; }
    public string ServerAddress { get; set; } = "";
}
