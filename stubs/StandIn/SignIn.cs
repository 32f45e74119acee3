// Stand-in for the Microsoft / Xbox Live / XSTS / Minecraft services sign-in chain, the Minecraft
// profile and cape switching, at the paths AuthService calls under BRAVELIO_UPSTREAM_BASE. Not the
// real services: accounts come from <data>/signin/accounts.json, tokens live in memory, and a device
// code is approved by opening /link?code=<user code> in a browser (add &account=<name> to sign in as
// another account, &action=decline to refuse, &action=forget to make the code unknown).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace StandIn;

public static class SignIn
{
    private sealed class DeviceCode
    {
        public string User = "";
        public DateTime Expires;
        public string State = "pending";
        public string Account = "";
    }

    /// <summary>Maps the sign-in routes; returns who owns a Minecraft access token, or null.</summary>
    public static Func<string?, string?> Map(WebApplication app, Data data)
    {
        var codes = new ConcurrentDictionary<string, DeviceCode>();
        // Every issued token, keyed by itself, names its account; the prefix tells its kind.
        var tokens = new ConcurrentDictionary<string, string>();
        var activeCapes = new ConcurrentDictionary<string, string>();

        JsonObject Settings(HttpContext ctx) => data.Node(ctx, "signin/accounts.json")!.AsObject();
        JsonObject? Account(HttpContext ctx, string? name)
            => Settings(ctx)["accounts"]!.AsArray().OfType<JsonObject>().FirstOrDefault(a => (string?)a["name"] == name);
        string Issue(string kind, string account)
        {
            var token = kind + "-" + Guid.NewGuid().ToString("N");
            tokens[token] = account;
            return token;
        }
        string? Owner(string? token, string kind)
            => token != null && token.StartsWith(kind + "-") && tokens.TryGetValue(token, out var a) ? a : null;
        IResult Error(string code) => Server.Reply(new JsonObject { ["error"] = code, ["error_description"] = code }, 400);
        IResult MsaTokens(string account) => Server.Reply(new JsonObject
        {
            ["token_type"] = "bearer", ["expires_in"] = 3600,
            ["access_token"] = Issue("msa", account), ["refresh_token"] = Issue("rt", account),
        });
        string? Bearer(HttpContext ctx) => Owner(ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", ""), "mc");

        app.MapPost("/consumers/oauth2/v2.0/devicecode", (HttpContext ctx) =>
        {
            var settings = Settings(ctx);
            var lifetime = (int?)settings["deviceCodeLifetime"] ?? 900;
            var code = new DeviceCode { User = Random.Shared.Next(10_000_000, 99_999_999).ToString("X8"), Expires = DateTime.UtcNow.AddSeconds(lifetime) };
            var device = Guid.NewGuid().ToString("N");
            codes[device] = code;
            var link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/link";
            return Server.Reply(new JsonObject
            {
                ["user_code"] = code.User, ["device_code"] = device, ["verification_uri"] = link,
                ["expires_in"] = lifetime, ["interval"] = (int?)settings["interval"] ?? 5,
                ["message"] = $"To sign in, open {link} and enter the code {code.User}.",
            });
        });

        app.MapGet("/link", (HttpContext ctx, string? code, string? account, string? action) =>
        {
            var entry = codes.FirstOrDefault(kv => kv.Value.User.Equals(code ?? "", StringComparison.OrdinalIgnoreCase));
            if (entry.Value == null)
                return Page("输入代码", "<form><input name=\"code\"> <button>继续</button></form>");
            if (action == "forget") codes.TryRemove(entry.Key, out _);
            else if (action == "decline") entry.Value.State = "declined";
            else
            {
                // The code is approved without any sign-in, for the named account or else the
                // first one in accounts.json, unlike the real device flow, where the user signs in
                // to Microsoft first.
                entry.Value.Account = account ?? (string)Settings(ctx)["accounts"]![0]!["name"]!;
                entry.Value.State = "approved";
            }
            return Page("完成", "可以回到启动器了。");
        });

        app.MapPost("/consumers/oauth2/v2.0/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form["grant_type"] == "refresh_token")
            {
                var owner = Owner(form["refresh_token"], "rt");
                if (owner == null) return Error("invalid_grant");
                tokens.TryRemove(form["refresh_token"].ToString(), out _);
                return MsaTokens(owner);
            }
            if (!codes.TryGetValue(form["device_code"].ToString(), out var code)) return Error("bad_verification_code");
            if (DateTime.UtcNow > code.Expires) return Error("expired_token");
            if (code.State == "declined") return Error("authorization_declined");
            if (code.State != "approved") return Error("authorization_pending");
            codes.TryRemove(form["device_code"].ToString(), out _);
            return MsaTokens(code.Account);
        });

        app.MapPost("/user/authenticate", async (HttpContext ctx) =>
        {
            var body = await ctx.Request.ReadFromJsonAsync<JsonObject>();
            var owner = Owner(((string?)body?["Properties"]?["RpsTicket"])?.Replace("d=", ""), "msa");
            if (owner == null) return Results.StatusCode(401);
            return Server.Reply(new JsonObject
            {
                ["Token"] = Issue("xbl", owner),
                ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(new JsonObject { ["uhs"] = "uhs-" + owner }) },
            });
        });

        app.MapPost("/xsts/authorize", async (HttpContext ctx) =>
        {
            var body = await ctx.Request.ReadFromJsonAsync<JsonObject>();
            var owner = Owner((string?)body?["Properties"]?["UserTokens"]?[0], "xbl");
            if (owner == null) return Results.StatusCode(401);
            var account = Account(ctx, owner);
            if (account?["xerr"] is { } xerr) return Server.Reply(new JsonObject { ["XErr"] = xerr.DeepClone() }, 401);
            return Server.Reply(new JsonObject
            {
                ["Token"] = Issue("xsts", owner),
                ["DisplayClaims"] = new JsonObject
                {
                    ["xui"] = new JsonArray(new JsonObject { ["uhs"] = "uhs-" + owner, ["xid"] = (string?)account?["xuid"] ?? "" }),
                },
            });
        });

        app.MapPost("/authentication/login_with_xbox", async (HttpContext ctx) =>
        {
            // The identity token is "XBL3.0 x={uhs};{xsts token}".
            var identity = (string?)(await ctx.Request.ReadFromJsonAsync<JsonObject>())?["identityToken"] ?? "";
            var parts = identity.Replace("XBL3.0 x=", "").Split(';');
            var owner = parts.Length == 2 ? Owner(parts[1], "xsts") : null;
            if (owner == null || parts[0] != "uhs-" + owner) return Results.StatusCode(401);
            return Server.Reply(new JsonObject
            {
                ["access_token"] = Issue("mc", owner), ["token_type"] = "Bearer",
                ["expires_in"] = (int?)Settings(ctx)["tokenLifetime"] ?? 86400,
            });
        });

        IResult Profile(HttpContext ctx, string? owner)
        {
            var account = owner == null ? null : Account(ctx, owner);
            if (account == null) return Results.StatusCode(401);
            if ((bool?)account["noProfile"] == true) return Server.Reply(new JsonObject { ["error"] = "NOT_FOUND" }, 404);
            var files = Path.Combine(data.Files, "gen");
            var skin = Path.Combine(files, "skins", owner + ".png");
            if (!File.Exists(skin))
                Build.Skin(skin, (part, fallback) => Build.Colour((string?)account["skin"]?[part] ?? fallback));
            var capes = account["capes"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
            var active = activeCapes.GetOrAdd(owner!, _ => (string?)capes.FirstOrDefault(c => (bool?)c["active"] == true)?["id"] ?? "");
            var site = $"{ctx.Request.Scheme}://{ctx.Request.Host}/files/gen";
            var capeList = new JsonArray();
            foreach (var cape in capes)
            {
                var id = (string)cape["id"]!;
                var image = Path.Combine(files, "capes", id + ".png");
                if (!File.Exists(image)) Build.Cape(image, Build.Colour((string?)cape["color"] ?? "#808080"));
                capeList.Add(new JsonObject
                {
                    ["id"] = id, ["alias"] = cape["alias"]?.DeepClone(), ["url"] = $"{site}/capes/{id}.png",
                    ["state"] = id == active ? "ACTIVE" : "INACTIVE",
                });
            }
            return Server.Reply(new JsonObject
            {
                ["id"] = account["uuid"]?.DeepClone(), ["name"] = owner,
                ["skins"] = new JsonArray(new JsonObject
                {
                    ["id"] = "skin-" + owner, ["state"] = "ACTIVE", ["url"] = $"{site}/skins/{owner}.png",
                    ["variant"] = (string?)account["skin"]?["variant"] ?? "CLASSIC",
                }),
                ["capes"] = capeList,
            });
        }

        app.MapGet("/minecraft/profile", (HttpContext ctx) => Profile(ctx, Bearer(ctx)));
        app.MapPut("/minecraft/profile/capes/active", async (HttpContext ctx) =>
        {
            var owner = Bearer(ctx);
            var id = (string?)(await ctx.Request.ReadFromJsonAsync<JsonObject>())?["capeId"] ?? "";
            var known = owner != null && Account(ctx, owner)?["capes"]?.AsArray().Any(c => (string?)c?["id"] == id) == true;
            if (!known) return owner == null ? Results.StatusCode(401) : Error("cape not owned");
            activeCapes[owner!] = id;
            return Profile(ctx, owner);
        });
        app.MapDelete("/minecraft/profile/capes/active", (HttpContext ctx) =>
        {
            var owner = Bearer(ctx);
            if (owner != null) activeCapes[owner] = "";
            return Profile(ctx, owner);
        });
        return token => Owner(token, "mc");
    }

    private static IResult Page(string title, string body)
        => Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>{title}</title><h1>{title}</h1><p>{body}</p>", "text/html; charset=utf-8");
}
