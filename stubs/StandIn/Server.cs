// Stand-in for the launcher's server API: /api/config, /api/status, /api/worlds, /api/player and
// /api/ban from editable JSON files under <data>/api, and downloads from <data>/files with HEAD and
// range support. "{base}" in served JSON becomes the stand-in's own address; "{sha1:path}",
// "{sha256:path}", "{sha512:path}" and "{size:path}" become the hash or size of a served file.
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

        SignIn.Map(app, data);
        app.Start();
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

    public string Fill(HttpContext ctx, string text)
    {
        text = text.Replace("{base}", $"{ctx.Request.Scheme}://{ctx.Request.Host}");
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

    [GeneratedRegex(@"\{(sha1|sha256|sha512|size):([^}]+)\}")]
    private static partial Regex Placeholder();
}
