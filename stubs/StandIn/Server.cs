// Stand-in for the launcher's server: /api/config, /api/status, /api/worlds, /api/player and /api/ban
// from editable JSON files under <data>/api, the two-step join check (/session trades a Minecraft
// token from the sign-in stand-in for a ticket, /handshake accepts the ticket unless the player is in
// api/bans.json), and downloads from <data>/files with HEAD and range support. On the same address it
// stands in for the download mirror, Mojang's files, Fabric meta and the Java vendor API (Mirror
// below), serving what Build makes from <data>/build. "{base}" in served JSON becomes the stand-in's
// own address; "{sha1:path}", "{sha256:path}", "{sha512:path}" and "{size:path}" become the hash or
// size of a file under <data>/files. Every request is logged to <data>/requests.log.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

namespace StandIn;

public static class Server
{
    public static WebApplication Start(string url, string dataDir)
    {
        var data = new Data(Path.GetFullPath(dataDir));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var log = new object();
        app.Use((ctx, next) =>
        {
            lock (log) File.AppendAllText(Path.Combine(data.Root, "requests.log"), $"{ctx.Request.Method} {ctx.Request.Path}{Environment.NewLine}");
            ctx.Request.Path = Mirror.Rewrite(ctx.Request.Path);
            return next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(data.Files),
            RequestPath = "/files",
            ServeUnknownFileTypes = true,
        });

        app.MapGet("/api/config", (HttpContext ctx) => data.Json(ctx, "api/config.json"));
        app.MapGet("/api/status", (HttpContext ctx) => data.Json(ctx, "api/status.json"));
        app.MapGet("/api/worlds", (HttpContext ctx) => data.Json(ctx, "api/worlds.json"));
        app.MapGet("/api/player", (HttpContext ctx, string? name) =>
        {
            var player = data.Find(ctx, "api/players.json", name, null);
            if (player == null) return Reply(new JsonObject { ["ok"] = false }, 404);
            player["ok"] = true;
            return Reply(player);
        });
        app.MapGet("/api/ban", (HttpContext ctx, string? name, string? uuid) =>
        {
            var ban = data.Find(ctx, "api/bans.json", name, uuid);
            return Reply(new JsonObject { ["fresh"] = true, ["name"] = name ?? "", ["banned"] = ban != null, ["ban"] = ban });
        });

        var minecraftOwner = SignIn.Map(app, data);
        var tickets = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        app.MapPost("/session", async (HttpContext ctx) =>
        {
            var owner = minecraftOwner((string?)(await ctx.Request.ReadFromJsonAsync<JsonObject>())?["accessToken"]);
            if (owner == null) return Reply(new JsonObject { ["ok"] = false, ["error"] = "unknown token" }, 401);
            var ticket = Guid.NewGuid().ToString("N");
            tickets[ticket] = owner;
            return Reply(new JsonObject { ["ok"] = true, ["token"] = ticket });
        });
        app.MapPost("/handshake", async (HttpContext ctx) =>
        {
            var ticket = (string?)(await ctx.Request.ReadFromJsonAsync<JsonObject>())?["token"] ?? "";
            if (!tickets.TryRemove(ticket, out var owner)) return Reply(new JsonObject { ["ok"] = false, ["error"] = "unknown ticket" }, 401);
            var ban = data.Find(ctx, "api/bans.json", owner, null);
            return ban != null ? Reply(new JsonObject { ["ok"] = false, ["ban"] = ban }, 403) : Reply(new JsonObject { ["ok"] = true });
        });

        app.Start();
        Build.All(data, app.Urls.First());
        return app;
    }

    public static IResult Reply(JsonNode body, int status = 200)
        => Results.Text(body.ToJsonString(), "application/json", null, status);
}

/// <summary>The data folder: JSON answers with their placeholders filled, and served files.</summary>
public sealed partial class Data(string root)
{
    public string Root { get; } = root;
    public string Files => Path.Combine(Root, "files");

    public IResult Json(HttpContext ctx, string relative)
    {
        var path = Path.Combine(Root, relative);
        return File.Exists(path) ? Results.Text(Fill(ctx, File.ReadAllText(path)), "application/json") : Results.NotFound();
    }

    public JsonNode? Node(HttpContext ctx, string relative)
    {
        var path = Path.Combine(Root, relative);
        return File.Exists(path) ? JsonNode.Parse(Fill(ctx, File.ReadAllText(path))) : null;
    }

    /// <summary>The entry of a JSON list whose name (any case) or uuid matches, else null.</summary>
    public JsonObject? Find(HttpContext ctx, string relative, string? name, string? uuid)
    {
        foreach (var entry in Node(ctx, relative) as JsonArray ?? new JsonArray())
        {
            if (entry is not JsonObject obj) continue;
            var n = obj["name"]?.ToString() ?? "";
            var u = (obj["uuid"]?.ToString() ?? "").Replace("-", "");
            if ((!string.IsNullOrEmpty(name) && n.Equals(name, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(uuid) && u.Equals(uuid.Replace("-", ""), StringComparison.OrdinalIgnoreCase)))
                return (JsonObject)obj.DeepClone();
        }
        return null;
    }

    public string Fill(HttpContext ctx, string text) => Fill(text, $"{ctx.Request.Scheme}://{ctx.Request.Host}");

    public string Fill(string text, string baseUrl)
    {
        text = text.Replace("{base}", baseUrl);
        return Placeholder().Replace(text, m =>
        {
            var file = Path.Combine(Files, m.Groups[2].Value);
            if (!File.Exists(file)) return m.Value;
            if (m.Groups[1].Value == "size") return new FileInfo(file).Length.ToString();
            var bytes = File.ReadAllBytes(file);
            var hash = m.Groups[1].Value switch
            {
                "sha1" => SHA1.HashData(bytes),
                "sha256" => SHA256.HashData(bytes),
                _ => SHA512.HashData(bytes),
            };
            return Convert.ToHexString(hash).ToLowerInvariant();
        });
    }

    /// <summary>The files under <data>/files that the text's hash and size placeholders name.</summary>
    public static IEnumerable<string> References(string text) => Placeholder().Matches(text).Select(m => m.Groups[2].Value);

    [GeneratedRegex(@"\{(sha1|sha256|sha512|size):([^}]+)\}")]
    private static partial Regex Placeholder();
}

/// <summary>
/// Stand-in for the download mirror (BMCLAPI paths), Mojang's manifest and asset server, Fabric meta
/// and the Java vendor API: their paths are rewritten to the files Build made under files/gen.
/// </summary>
public static partial class Mirror
{
    private static readonly (Regex From, string To)[] Routes =
    [
        (new(@"^/mc/game/version_manifest_v2\.json$"), "/files/gen/mc/version_manifest_v2.json"),
        (new(@"^/version/([^/]+)/json$"), "/files/gen/versions/$1/$1.json"),
        (new(@"^/version/([^/]+)/client$"), "/files/gen/client/$1.jar"),
        (new(@"^/maven/(.+)$"), "/files/gen/maven/$1"),
        (new(@"^/assets/objects/(.+)$"), "/files/gen/assets/objects/$1"),
        (new(@"^/assets/([^/]+)$"), "/files/gen/assets/indexes/$1.json"),
        (new(@"^/([0-9a-f]{2}/[0-9a-f]{40})$"), "/files/gen/assets/objects/$1"),
        (new(@"^/v2/versions/loader/([^/]+)$"), "/files/gen/fabric/$1/loaders.json"),
        (new(@"^/v2/versions/loader/([^/]+)/([^/]+)/profile/json$"), "/files/gen/fabric/$1/$2/profile.json"),
        (new(@"^/v3/assets/latest/(\d+)/hotspot$"), "/files/gen/java/assets-$1.json"),
    ];

    public static PathString Rewrite(PathString path)
    {
        foreach (var (from, to) in Routes)
            if (from.IsMatch(path.Value ?? "")) return new PathString(from.Replace(path.Value!, to));
        return path;
    }
}
