/*
 * Runs a two-step server join check for a logged-in account. The game access token is posted to a
 * session endpoint, which returns a ticket, and that ticket is then posted to a handshake
 * endpoint. Both URLs come from the launcher config. When they are absent, the handshake URL is
 * derived from the server address, and the session URL from the handshake URL. Each URL must be
 * HTTPS or loopback before any request is sent. Non-2xx replies carrying a ban become
 * BanRejectedException; other failures become InvalidOperationException with a stage-labelled
 * message.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using JalveLia.Models;

namespace JalveLia.Services;

public static class LauncherHandshake
{
    /// <summary>旧版进服校验（HTTP）。</summary>
    public static string ResolveUrl(LauncherConfig cfg)
    {
        var explicitUrl = (cfg?.LauncherHandshakeUrl ?? "").Trim();
        if (explicitUrl.Length > 0)
        {
            explicitUrl = explicitUrl.TrimEnd('/');
            if (!explicitUrl.EndsWith("/handshake", StringComparison.OrdinalIgnoreCase))
                return explicitUrl + "/handshake";
            return explicitUrl;
        }
        var host = (cfg?.ServerAddress ?? "").Trim();
        if (host.Length == 0) host = "launcher-server.example";
        if (host.Contains("://", StringComparison.Ordinal))
            host = new Uri(host).Host;
        // A bracketed IPv6 literal keeps its brackets and loses only the port after them.
        else if (host.StartsWith('['))
            host = host[..(host.IndexOf(']') + 1)];
        else if (host.Contains(':'))
            host = host.Split(':')[0];
        // Only a loopback host may use the derived plain-HTTP URL on port 38212; any other host
        // throws, so remote servers need an explicit URL.
        if (!IsLoopback(host))
            throw new InvalidOperationException("服务端没有配置 HTTPS 进服校验地址，无法启动");
        return $"http://{host}:38212/handshake";
    }

    /// <summary>正版校验（HTTPS）。</summary>
    private static string ResolveSessionUrl(LauncherConfig cfg)
    {
        var explicitUrl = (cfg?.LauncherSessionUrl ?? "").Trim();
        if (explicitUrl.Length > 0)
            return explicitUrl.TrimEnd('/');
        var handshake = ResolveUrl(cfg);
        if (handshake.EndsWith("/handshake", StringComparison.OrdinalIgnoreCase))
            return handshake[..^"/handshake".Length] + "/session";
        throw new InvalidOperationException("服务端没有配置正版校验地址，无法启动");
    }

    private static bool IsLoopback(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        // Brackets are stripped so that "[::1]" parses as the IPv6 loopback address.
        return IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip);
    }

    public static async Task SendAsync(LauncherConfig cfg, AuthSession auth, CancellationToken ct)
    {
        if (auth == null || string.IsNullOrWhiteSpace(auth.McAccessToken))
            throw new InvalidOperationException("没有可用的正版登录令牌，请重新登录");
        // Both URLs are resolved and checked before any request, so a non-HTTPS, non-loopback URL
        // stops the flow before the token is sent.
        var sessionUrl = ResolveSessionUrl(cfg);
        var handshakeUrl = ResolveUrl(cfg);
        RequireSecure(sessionUrl, "正版校验");
        RequireSecure(handshakeUrl, "进服校验");
        // Redirects are not followed, so a 3xx answer falls into PostAsync's non-2xx rejection
        // path instead of being resent elsewhere.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10) };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        var ticket = await PostAsync(client, sessionUrl,
            new JsonObject { ["accessToken"] = auth.McAccessToken }, "正版校验", ct);
        if (string.IsNullOrWhiteSpace(ticket))
            throw new InvalidOperationException("正版校验服务没有返回票据");
        await PostAsync(client, handshakeUrl,
            new JsonObject { ["v"] = 2, ["token"] = ticket }, "进服校验", ct);
    }

    private static void RequireSecure(string url, string stage)
    {
        var u = new Uri(url);
        if (u.Scheme == Uri.UriSchemeHttps) return;
        if (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return;
        throw new InvalidOperationException($"{stage}地址不是 HTTPS，拒绝发送正版令牌：{url}");
    }

    private static async Task<string> PostAsync(HttpClient client, string url, JsonObject body,
        string stage, CancellationToken ct)
    {
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        string text;
        HttpStatusCode status;
        try
        {
            using var response = await client.PostAsync(url, content, ct);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{stage}服务连接超时：{url}");
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"{stage}服务连接失败：{url}（{ex.Message}）");
        }
        // A non-2xx reply with a parsable ban becomes BanRejectedException; otherwise the message
        // shows the status code and at most 120 characters of the body.
        if ((int)status < 200 || (int)status >= 300)
        {
            var ban = TryParseBan(text);
            if (ban != null)
                throw new BanRejectedException(ban, "你已被晨光服务器封禁");
            throw new InvalidOperationException($"{stage}被拒绝（HTTP {(int)status}）{(string.IsNullOrWhiteSpace(text) ? "" : "：" + Trim(text))}");
        }
        JsonObject obj;
        try { obj = JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException($"{stage}服务返回了无法识别的内容"); }
        catch (System.Text.Json.JsonException) { throw new InvalidOperationException($"{stage}服务返回了无法识别的内容"); }
        // Success needs a JSON object whose "ok" is the literal true; "ok": "true" or "ok": 1 is
        // rejected.
        if (obj["ok"] is not { } ok || ok.GetValueKind() != System.Text.Json.JsonValueKind.True)
            throw new InvalidOperationException($"{stage}服务没有确认结果");
        // Only the session stage yields a value, its "token" field as a string; the handshake
        // stage returns "".
        return stage == "正版校验" ? obj["token"]?.ToString() ?? "" : "";
    }

    /// <summary>
    /// A 200-character body becomes its first 120 characters followed by an ellipsis.
    /// </summary>
    private static string Trim(string text)
        => text.Length <= 120 ? text : text[..120] + "…";

    /// <summary>
    /// Any empty body, non-object JSON or exception gives null, so the caller falls back to the
    /// generic rejection message.
    /// </summary>
    private static BanEntryInfo? TryParseBan(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var obj = JsonNode.Parse(text) as JsonObject;
            if (obj == null) return null;
            return ApiClient.ParseBan(obj["ban"]);
        }
        catch { return null; }
    }

    /// <summary>
    /// Carries the parsed ban entry so a caller can show its details instead of only the message.
    /// </summary>
    public sealed class BanRejectedException : Exception
    {
        public BanEntryInfo Ban { get; }
        public BanRejectedException(BanEntryInfo ban, string message) : base(message) => Ban = ban;
    }
}
