/*
 * Signs in with a Microsoft account through the OAuth device-code flow, turns the result into a
 * Minecraft session, and keeps that session stored, renewed and in step with the player's profile.
 * DeviceLoginAsync fetches a code, passes it to the caller's callback, and then polls the token
 * endpoint until the user approves. The Microsoft access token then goes through Xbox Live, XSTS
 * and the Minecraft login endpoint in that order, because each step consumes the token from the
 * step before. EnsureValidAsync repeats the same chain from a refresh token when the Minecraft
 * token is near expiry. Logins, renewals, profile refreshes and cape changes end in Save, and all
 * requests share one HttpClient with a 25-second timeout.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalveLia.Models;

namespace JalveLia.Services;

/// <summary>
/// 微软 OAuth 设备码流程获取 Minecraft 令牌。
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// One shared instance, so every caller that uses it also uses the same HttpClient below.
    /// </summary>
    public static AuthService Shared { get; } = new AuthService();

    /// <summary>
    /// Thrown with a readable message for each failure the login chain checks for; PostJsonAsync
    /// and EnsureValidAsync let cancellation through as OperationCanceledException instead.
    /// </summary>
    public sealed class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the parsed device-code reply; the initializers are the values used when the server
    /// omits a field, with ExpiresIn and Interval in seconds.
    /// </summary>
    public sealed class DeviceCodePrompt
    {
        public string UserCode { get; set; } = "";
        public string DeviceCode { get; set; } = "";
        public string VerificationUri { get; set; } = "https://www.microsoft.com/link";
        public int ExpiresIn { get; set; } = 900;
        public int Interval { get; set; } = 5;
        public string Message { get; set; } = "";
    }

    private sealed class TokenError : Exception
    {
        public string Code { get; }
        public TokenError(string code, string description) : base(description) => Code = code;
    }

    /// <summary>
    /// This timeout caps every request made here, including skin and cape downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };

    private const string Scope = "XboxLive.signin offline_access";

    /// <summary>
    /// Read once when the class is first used, with surrounding whitespace trimmed, so changing the
    /// variable later has no effect in a running process.
    /// </summary>
    private static readonly string ClientId =
        string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVELIO_MS_CLIENT_ID"))
            ? "YOUR_MICROSOFT_CLIENT_ID"
            : Environment.GetEnvironmentVariable("BRAVELIO_MS_CLIENT_ID")!.Trim();
    /// <summary>
    /// These are expression-bodied properties, so ApiClient.Upstream is called again on each use
    /// rather than once.
    /// </summary>
    private static string DeviceCodeUrl => ApiClient.Upstream("https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode");
    private static string TokenUrl => ApiClient.Upstream("https://login.microsoftonline.com/consumers/oauth2/v2.0/token");
    private static string XboxUserUrl => ApiClient.Upstream("https://user.auth.xboxlive.com/user/authenticate");
    private static string XstsUrl => ApiClient.Upstream("https://xsts.auth.xboxlive.com/xsts/authorize");
    private static string MinecraftLoginUrl => ApiClient.Upstream("https://api.minecraftservices.com/authentication/login_with_xbox");
    private static string MinecraftProfileUrl => ApiClient.Upstream("https://api.minecraftservices.com/minecraft/profile");
    private static string CapeActiveUrl => ApiClient.Upstream("https://api.minecraftservices.com/minecraft/profile/capes/active");

    /// <summary>
    /// Fallback store: it is read only when the keychain has nothing, and it is deleted once a
    /// keychain write succeeds.
    /// </summary>
    private static readonly string AuthFile = Path.Combine(DataPaths.LauncherRoot, "auth.json");

    // ======================================================= 登录会话存取 =====

    public AuthSession? LoadSaved()
    {
        // The keychain is tried first and the legacy file second; any read or deserialization
        // error returns null, the same result as having no session.
        try
        {
            var text = Keychain.Read("auth");
            if (string.IsNullOrWhiteSpace(text) && File.Exists(AuthFile))
            {
                // 兼容旧版本：读取旧的认证文件
                text = File.ReadAllText(AuthFile);
            }
            if (string.IsNullOrWhiteSpace(text)) return null;
            return JsonSerializer.Deserialize<AuthSession>(text);
        }
        catch
        {
            return null;
        }
    }

    public void Save(AuthSession session)
    {
        // Stamps the save time in round-trip ISO 8601 UTC format before serializing.
        session.SavedAtUtc = DateTime.UtcNow.ToString("o");
        var text = JsonSerializer.Serialize(session, JsonOptions.Compact);
        // When the keychain write reports failure, the same JSON goes to AuthFile through
        // Keychain.WriteOwnerOnly instead.
        if (Keychain.Write("auth", text))
        {
            // 钥匙串写入成功，清理旧版本遗留的认证文件
            try { if (File.Exists(AuthFile)) File.Delete(AuthFile); } catch { }
        }
        else
        {
            Keychain.WriteOwnerOnly(AuthFile, text);
        }
    }

    public void Logout()
    {
        // Blanks the keychain entry rather than removing it; LoadSaved treats blank text as no
        // session.
        Keychain.Write("auth", "");
        try { if (File.Exists(AuthFile)) File.Delete(AuthFile); } catch { }
    }

    // ======================================================= 微软设备码登录 =====

    public async Task<AuthSession> DeviceLoginAsync(Action<DeviceCodePrompt> onPrompt, CancellationToken ct)
    {
        // onPrompt runs synchronously here, so polling only begins after the caller has shown the
        // code.
        var prompt = await StartDeviceCodeAsync(ct);
        onPrompt(prompt);
        return await PollDeviceCodeAsync(prompt, ct);
    }

    private async Task<DeviceCodePrompt> StartDeviceCodeAsync(CancellationToken ct)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = Scope
        });

        using var res = await _http.PostAsync(DeviceCodeUrl, form, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new AuthException("无法获取 Microsoft 登录代码，请检查网络后重试");

        var json = JsonNode.Parse(body);
        return new DeviceCodePrompt
        {
            UserCode = J.Str(J.Node(json, "user_code"), ""),
            DeviceCode = J.Str(J.Node(json, "device_code"), ""),
            VerificationUri = J.Str(J.Node(json, "verification_uri"), "https://www.microsoft.com/link"),
            ExpiresIn = J.Int(J.Node(json, "expires_in"), 900),
            Interval = Math.Max(2, J.Int(J.Node(json, "interval"), 5)),
            Message = J.Str(J.Node(json, "message"), "")
        };
    }

    private async Task<AuthSession> PollDeviceCodeAsync(DeviceCodePrompt prompt, CancellationToken ct)
    {
        // The deadline is at least 60 seconds away: expires_in 900 gives 15 minutes, while
        // expires_in 30 still gives 60 seconds.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, prompt.ExpiresIn));
        var interval = prompt.Interval;
        string? msaToken = null, refreshToken = null;

        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // The wait comes before each request, so the first poll happens one interval after the
            // code was issued.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = ClientId,
                ["device_code"] = prompt.DeviceCode
            });

            using var res = await _http.PostAsync(TokenUrl, form, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            JsonNode? json = null;
            // Parsing is lenient, so a non-JSON error page gives a null node, an empty error code
            // and the default branch.
            try { json = JsonNode.Parse(body); } catch { }

            // Success ends polling; the tokens are checked after the loop.
            if (res.IsSuccessStatusCode)
            {
                msaToken = J.Str(J.Node(json, "access_token"), "");
                refreshToken = J.Str(J.Node(json, "refresh_token"), "");
                break;
            }

            var error = J.Str(J.Node(json, "error"), "");
            switch (error)
            {
                // The user has not finished yet, so the loop simply polls again.
                case "authorization_pending":
                    break;
                case "slow_down":
                    // The increase applies to all later polls: 5 seconds becomes 10, then 15 after
                    // a second slow_down.
                    interval += 5;
                    break;
                case "expired_token":
                    throw new AuthException("登录代码已过期，请重新开始登录");
                case "authorization_declined":
                    throw new AuthException("登录已被取消");
                case "bad_verification_code":
                    throw new AuthException("登录代码无效，请重新开始登录");
                default:
                    // Prefers error_description and falls back to the raw error code; when both
                    // are empty the message ends after the colon.
                    throw new AuthException("Microsoft 登录失败：" + (J.Str(J.Node(json, "error_description"), "").Length > 0 ? J.Str(J.Node(json, "error_description"), "") : error));
            }
        }

        // Reached either by the deadline passing or by a success reply without access_token; both
        // are reported as a timeout.
        if (string.IsNullOrWhiteSpace(msaToken))
            throw new AuthException("登录超时，请重新开始登录");

        return await CompleteLoginAsync(msaToken, refreshToken ?? "", ct);
    }

    // ======================== Xbox Live → XSTS → Minecraft → 档案 ======

    private async Task<AuthSession> CompleteLoginAsync(string msaToken, string refreshToken, CancellationToken ct)
    {
        // The order is fixed because uhs from Xbox Live is needed again at the Minecraft login,
        // together with the XSTS token.
        var (xblToken, uhs) = await XboxUserAuthAsync(msaToken, ct);
        var (xstsToken, xuid) = await XstsAuthAsync(xblToken, ct);
        var (mcToken, mcExpiresIn) = await MinecraftLoginAsync(xstsToken, uhs, ct);

        var session = new AuthSession
        {
            McAccessToken = mcToken,
            RefreshToken = refreshToken,
            Xuid = string.IsNullOrWhiteSpace(xuid) ? "0" : xuid,
            McTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, mcExpiresIn)).ToUnixTimeSeconds()
        };

        // The profile is read before saving, so an account without a Java profile (404) aborts the
        // login and nothing is stored.
        await FillProfileAsync(session, ct);
        Save(session);
        return session;
    }

    /// <summary>令牌即将过期时用微软刷新令牌续期。</summary>
    public async Task<AuthSession> EnsureValidAsync(AuthSession? session, CancellationToken ct = default)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.McAccessToken))
            throw new AuthException("尚未登录 Microsoft 账户");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Returns the session untouched while more than 600 seconds remain; at 600 or fewer,
        // including an already expired token, renewal runs.
        if (session.McTokenExpiresAtUtc - now > 600) return session;

        if (string.IsNullOrWhiteSpace(session.RefreshToken))
            throw new AuthException("登录已过期，请重新登录");

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["scope"] = Scope,
            ["refresh_token"] = session.RefreshToken
        });

        HttpResponseMessage res;
        string body;
        try
        {
            res = await _http.PostAsync(TokenUrl, form, ct);
            body = await res.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AuthException("无法连接 Microsoft 登录服务，请检查网络后重试");
        }
        // res is declared outside the try so it can still be disposed here after the body was
        // read.
        using (res)
        {
            JsonNode? json = null;
            try { json = JsonNode.Parse(body); } catch { }

            if (!res.IsSuccessStatusCode)
            {
                var error = J.Str(J.Node(json, "error"), "");
                // These two codes mean the refresh token can no longer be used, so the user has to
                // sign in again.
                if (error == "invalid_grant" || error == "interaction_required")
                    throw new AuthException("登录已过期，请重新登录");
                throw new AuthException("续期登录失败：" + (J.Str(J.Node(json, "error_description"), "").Length > 0 ? J.Str(J.Node(json, "error_description"), "") : error));
            }

            var msaToken = J.Str(J.Node(json, "access_token"), "");
            // Keeps the old refresh token when the reply does not include a new one.
            var refresh = J.Str(J.Node(json, "refresh_token"), session.RefreshToken);
            if (string.IsNullOrWhiteSpace(msaToken))
                throw new AuthException("登录续期没有返回令牌，请重新登录");

            var (xblToken, uhs) = await XboxUserAuthAsync(msaToken, ct);
            var (xstsToken, xuid) = await XstsAuthAsync(xblToken, ct);
            var (mcToken, mcExpiresIn) = await MinecraftLoginAsync(xstsToken, uhs, ct);

            session.McAccessToken = mcToken;
            session.RefreshToken = refresh;
            // Keeps the previous Xuid when XSTS returns none, unlike the first login, which stores
            // "0".
            if (!string.IsNullOrWhiteSpace(xuid)) session.Xuid = xuid;
            session.McTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, mcExpiresIn)).ToUnixTimeSeconds();

            // Profile errors are ignored on renewal, so the new token is still saved; fields
            // FillProfileAsync had not set before failing keep their old values.
            try { await FillProfileAsync(session, ct); } catch { }
            Save(session);
            return session;
        }
    }

    // ------------------------------------------------------------ 各环节 ----

    private async Task<(string Token, string Uhs)> XboxUserAuthAsync(string msaToken, CancellationToken ct)
    {
        // The Microsoft token is sent as an RPS ticket prefixed with "d=".
        var body = new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + msaToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        };
        var json = await PostJsonAsync(XboxUserUrl, body, ct, "Xbox Live");
        var token = J.Str(J.Node(json, "Token"), "");
        // uhs is taken from the first entry of DisplayClaims.xui and is needed later by
        // MinecraftLoginAsync.
        var uhs = J.Str(J.Node(J.Array(J.Node(J.Node(json, "DisplayClaims"), "xui")).FirstOrDefault(), "uhs"), "");
        // Both values are required, because the next two steps use them.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(uhs))
            throw new AuthException("Xbox Live 未返回令牌，请确认该微软账户已创建 Xbox 档案");
        return (token, uhs);
    }

    private async Task<(string Token, string Xuid)> XstsAuthAsync(string xblToken, CancellationToken ct)
    {
        var body = new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xblToken } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        };
        JsonNode? json;
        try
        {
            // allowError keeps an error reply from throwing, so its XErr field can be read below.
            json = await PostJsonAsync(XstsUrl, body, ct, "Xbox 安全令牌", allowError: true);
        }
        catch (AuthException ex) when (ex.Message.Contains("401") || ex.Message.Contains("403"))
        {
            throw new AuthException("该账户无法登录 Minecraft，请先在 Xbox 官网完善账户资料");
        }

        var token = J.Str(J.Node(json, "Token"), "");
        // A missing token means XSTS refused; a missing XErr reads as 0, which gives the generic
        // message.
        if (string.IsNullOrWhiteSpace(token))
            throw new AuthException(XboxErrorText(J.Long(J.Node(json, "XErr"), 0)));

        var xui = J.Array(J.Node(J.Node(json, "DisplayClaims"), "xui")).FirstOrDefault();
        return (token, J.Str(J.Node(xui, "xid"), ""));
    }

    /// <summary>
    /// Any code not listed, including 0, falls to the last message.
    /// </summary>
    private static string XboxErrorText(long xerr) => xerr switch
    {
        2148916233 => "该微软账户没有 Xbox 档案，请先在 Xbox 官网创建档案",
        2148916235 => "Xbox 服务在当前地区不可用，请更换网络后重试",
        2148916236 or 2148916237 => "该账户所在地区需要完成年龄验证，请先在 Xbox 官网处理",
        2148916238 => "该账户是未成年账户，需要加入家庭组后才能登录",
        _ => "Xbox 授权失败，请确认账户状态后重试"
    };

    private async Task<(string Token, int ExpiresIn)> MinecraftLoginAsync(string xstsToken, string uhs, CancellationToken ct)
    {
        // The identity token joins uhs and the XSTS token as "XBL3.0 x=uhs;token".
        var body = new { identityToken = $"XBL3.0 x={uhs};{xstsToken}" };
        var json = await PostJsonAsync(MinecraftLoginUrl, body, ct, "Minecraft 登录");
        var token = J.Str(J.Node(json, "access_token"), "");
        if (string.IsNullOrWhiteSpace(token))
            throw new AuthException("该账户没有 Minecraft: Java 版，或登录服务暂时不可用");
        // Falls back to 86400 seconds when the reply has no expires_in.
        return (token, J.Int(J.Node(json, "expires_in"), 86400));
    }

    /// <summary>
    /// Serializes body to JSON and returns the parsed reply, or null if the reply is not JSON; a
    /// non-success status throws with stage and code, such as "Xbox Live失败（HTTP 400）", unless
    /// allowError is set.
    /// </summary>
    private async Task<JsonNode?> PostJsonAsync(string url, object body, CancellationToken ct, string stage, bool allowError = false)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions.Compact), Encoding.UTF8, "application/json")
            };
            req.Headers.Accept.ParseAdd("application/json");
            using var res = await _http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonNode? json = null;
            try { json = JsonNode.Parse(text); } catch { }
            if (!res.IsSuccessStatusCode && !allowError)
                throw new AuthException($"{stage}失败（HTTP {(int)res.StatusCode}）");
            return json;
        }
        catch (AuthException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            throw new AuthException("无法连接" + stage + "服务，请检查网络后重试");
        }
    }

    private async Task FillProfileAsync(AuthSession session, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, MinecraftProfileUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.McAccessToken);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);

        // 404 is checked before the general status test so a missing Java profile gets its own
        // message.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new AuthException("该账户没有 Minecraft: Java 版档案");
        if (!res.IsSuccessStatusCode)
            throw new AuthException("读取 Minecraft 档案失败（HTTP " + (int)res.StatusCode + "）");

        var json = JsonNode.Parse(text);
        session.Name = J.Str(J.Node(json, "name"), "");
        session.Uuid = J.Str(J.Node(json, "id"), "");
        if (string.IsNullOrWhiteSpace(session.Name) || string.IsNullOrWhiteSpace(session.Uuid))
            throw new AuthException("Minecraft 档案缺少玩家名或 UUID");

        var skins = J.Array(J.Node(json, "skins"));
        // Prefers the skin whose state is ACTIVE and otherwise takes the first; with no skins,
        // SkinUrl and SkinVariant keep their previous values.
        var skin = skins.FirstOrDefault(x => string.Equals(J.Str(J.Node(x, "state"), ""), "ACTIVE", StringComparison.OrdinalIgnoreCase))
                   ?? skins.FirstOrDefault();
        if (skin != null)
        {
            session.SkinUrl = J.Str(J.Node(skin, "url"), "");
            // The variant is lowercased, giving "classic" when the field is absent.
            session.SkinVariant = J.Str(J.Node(skin, "variant"), "CLASSIC").ToLowerInvariant();
        }

        // Replaces the whole cape list; capes without an id are dropped.
        session.Capes = J.Array(J.Node(json, "capes")).Select(c => new CapeInfo
        {
            Id = J.Str(J.Node(c, "id"), ""),
            Name = J.Str(J.Node(c, "alias"), "披风"),
            Url = J.Str(J.Node(c, "url"), ""),
            Active = string.Equals(J.Str(J.Node(c, "state"), ""), "ACTIVE", StringComparison.OrdinalIgnoreCase)
        }).Where(c => c.Id.Length > 0).ToList();

        // Skin download errors are ignored inside CacheSkinAsync; each cape gets its own try so
        // one failure does not stop the rest.
        await CacheSkinAsync(session, ct);
        foreach (var cape in session.Capes)
        {
            try { await CacheCapeAsync(cape, ct); } catch { }
        }
    }

    public async Task<AuthSession> RefreshProfileAsync(AuthSession session, CancellationToken ct = default)
    {
        await FillProfileAsync(session, ct);
        Save(session);
        return session;
    }

    private async Task CacheSkinAsync(AuthSession session, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(session.SkinUrl) || string.IsNullOrWhiteSpace(session.Uuid)) return;
        var dir = Path.Combine(DataPaths.Cache, "skins");
        Directory.CreateDirectory(dir);
        // The skin is downloaded again on every profile fill and overwrites this file, so a
        // changed skin replaces the cached copy.
        var file = Path.Combine(dir, session.Uuid + ".png");
        try
        {
            var bytes = await _http.GetByteArrayAsync(session.SkinUrl, ct);
            // An empty download leaves any existing file in place.
            if (bytes.Length > 0) await File.WriteAllBytesAsync(file, bytes, ct);
        }
        catch
        {
            // 皮肤下载失败不影响使用
        }
    }

    private async Task CacheCapeAsync(CapeInfo cape, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cape.Url) || string.IsNullOrWhiteSpace(cape.Id)) return;
        var dir = Path.Combine(DataPaths.Cache, "skins");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "cape-" + DataPaths.Sanitize(cape.Id) + ".png");
        // A cape image is cached once and never refreshed while the file exists.
        if (File.Exists(file)) return;
        try
        {
            var bytes = await _http.GetByteArrayAsync(cape.Url, ct);
            if (bytes.Length > 0) await File.WriteAllBytesAsync(file, bytes, ct);
        }
        catch { }
    }

    public static string SkinCachePath(string uuid) =>
        Path.Combine(DataPaths.Cache, "skins", DataPaths.Sanitize(uuid) + ".png");

    /// <summary>
    /// Builds the same file name that CacheCapeAsync writes.
    /// </summary>
    public static string CapeCachePath(string capeId) =>
        Path.Combine(DataPaths.Cache, "skins", "cape-" + DataPaths.Sanitize(capeId) + ".png");

    /// <summary>切换或隐藏披风（无披风时传空 ID）。</summary>
    public async Task SetCapeAsync(AuthSession session, string capeId, CancellationToken ct = default)
    {
        HttpRequestMessage req;
        // A non-blank id sends PUT with a JSON body of {"capeId": id}; a blank id sends DELETE,
        // which hides the cape.
        if (!string.IsNullOrWhiteSpace(capeId))
        {
            req = new HttpRequestMessage(HttpMethod.Put, CapeActiveUrl);
            req.Content = new StringContent(JsonSerializer.Serialize(new { capeId }), Encoding.UTF8, "application/json");
        }
        else
        {
            req = new HttpRequestMessage(HttpMethod.Delete, CapeActiveUrl);
        }
        using (req)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.McAccessToken);
            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
                throw new AuthException("切换披风失败（HTTP " + (int)res.StatusCode + "）");
            // Local flags change only after the server accepts: the cape whose id matches becomes
            // active, and hiding clears every flag.
            foreach (var c in session.Capes) c.Active = !string.IsNullOrWhiteSpace(capeId) && c.Id == capeId;
            Save(session);
        }
    }

    public string Diagnostics(AuthSession? session)
    {
        if (session == null) return "未登录";
        // The expiry is converted from Unix seconds to UTC and printed in the sortable "s" format.
        return $"{session.Name} / {session.Uuid} / tokenExpires={DateTimeOffset.FromUnixTimeSeconds(session.McTokenExpiresAtUtc):s}";
    }
}
