namespace JalveLia.Models;

/// A signed-in Microsoft account with its Minecraft token and profile; saved by AuthService.
public class AuthSession
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Xuid { get; set; } = "";
    public string McAccessToken { get; set; } = "";
    public long McTokenExpiresAtUtc { get; set; }
    public string RefreshToken { get; set; } = "";
    public string SkinUrl { get; set; } = "";
    public string SkinVariant { get; set; } = "classic";
    public List<CapeInfo> Capes { get; set; } = new();
    public string SavedAtUtc { get; set; } = "";
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(McAccessToken) && !string.IsNullOrWhiteSpace(Uuid);
}

public class CapeInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Active { get; set; }
}

/// One player's entry from /api/player.
public class PlayerStats
{
    public bool Found { get; set; }
    public string Name { get; set; } = "";
    public bool Online { get; set; }
    public long PlaytimeSeconds { get; set; }
    public long TodaySeconds { get; set; }
    public long WeekSeconds { get; set; }
    public DateTime? FirstPlayed { get; set; }
}
