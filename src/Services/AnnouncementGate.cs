/*
 * Decides whether the current announcement still needs confirming by hashing its fields into a key
 * and comparing it with one key kept on disk. Callers derive the key with BuildKey, check it with
 * IsConfirmed, and record it with MarkConfirmed once the user accepts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalveLia.Models;

namespace JalveLia.Services;

/// <summary>
/// 公告前置确认门：同一条公告（内容哈希）确认一次即记住，
/// 公告内容变化才重新拦截。确认记录写入 config/announcement-state.json。
/// </summary>
public static class AnnouncementGate
{
    private static readonly string StatePath = Path.Combine(DataPaths.Config, "announcement-state.json");

    public sealed class State
    {
        public string LastKey { get; set; } = "";
        public string LastTitle { get; set; } = "";
        public string ConfirmedAt { get; set; } = "";
    }

    /// <summary>由公告内容派生稳定键，内容变化键即变化。</summary>
    public static string BuildKey(AnnouncementInfo? ann)
    {
        // Level is lowercased and most fields trimmed, so case or edge-space edits there keep the
        // key; Body is hashed verbatim, so any change to it prompts again.
        string raw = string.Join("\n",
            (ann?.Title ?? "").Trim(),
            (ann?.Level ?? "").Trim().ToLowerInvariant(),
            ann?.Body ?? "",
            (ann?.LinkText ?? "").Trim(),
            (ann?.LinkUrl ?? "").Trim(),
            (ann?.UpdatedAt ?? "").Trim());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public static bool IsConfirmed(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // Only the latest key is stored, so confirming a newer announcement forgets older ones; a
        // missing or unreadable file yields an empty State and so false.
        return string.Equals(Load().LastKey, key, StringComparison.OrdinalIgnoreCase);
    }

    public static void MarkConfirmed(string key, AnnouncementInfo? ann)
    {
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            Directory.CreateDirectory(DataPaths.Config);
            var s = new State { LastKey = key, LastTitle = (ann?.Title ?? "").Trim(), ConfirmedAt = DateTime.Now.ToString("o") };
            // Writing a side file and then replacing means a half-written state file is never
            // read; failures are swallowed, so the announcement simply shows again.
            string tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonOptions.Indented));
            File.Move(tmp, StatePath, true);
        }
        catch { }
    }

    private static State Load()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));
                if (s is not null) return s;
            }
        }
        catch { }
        return new State();
    }
}
