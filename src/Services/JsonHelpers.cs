/*
 * Lenient readers over System.Text.Json nodes. Each getter takes a possibly null node, accepts
 * numbers written as strings, and returns a fallback instead of throwing. JsonOptions holds shared
 * serializer settings that keep non-ASCII text unescaped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalveLia.Services;

/// <summary>JsonNode 取值 helper（类型宽松：字符串形式的数字也能读，取不到给回退值）。</summary>
public static class J
{
    public static JsonNode? Node(JsonNode? node, string key)
    {
        // Returns null for a non-object node, a missing key, or a key set to JSON null.
        if (node is JsonObject obj && obj.TryGetPropertyValue(key, out var v)) return v;
        return null;
    }

    public static string Str(JsonNode? node, string fallback = "")
    {
        if (node == null) return fallback;
        try { return node.ToString(); } catch { return fallback; }
    }

    public static bool Bool(JsonNode? node, bool fallback = false)
    {
        if (node == null) return fallback;
        try
        {
            // A number counts as true when non-zero, so 0 gives false and 2 gives true. Strings go
            // through bool.TryParse, so "True" parses but "1" gives the fallback.
            return node.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => node.GetValue<double>() != 0,
                JsonValueKind.String => bool.TryParse(node.GetValue<string>(), out var b) ? b : fallback,
                _ => fallback,
            };
        }
        catch { return fallback; }
    }

    public static double Num(JsonNode? node, double fallback = 0)
    {
        if (node == null) return fallback;
        try
        {
            return node.GetValueKind() switch
            {
                JsonValueKind.Number => node.GetValue<double>(),
                JsonValueKind.String => double.TryParse(node.GetValue<string>(), System.Globalization.NumberStyles.Float,
                                                       System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback,
                _ => fallback,
            };
        }
        catch { return fallback; }
    }

    public static double? NullableNum(JsonNode? node)
    {
        if (node == null) return null;
        try
        {
            // Null and non-numeric kinds give null, but an unparseable string gives 0, because
            // Num's default fallback is used.
            return node.GetValueKind() is JsonValueKind.Number or JsonValueKind.String
                ? Num(node) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The cast truncates toward zero, e.g. 3.9 becomes 3.
    /// </summary>
    public static long Long(JsonNode? node, long fallback = 0)
        => (long)Num(node, fallback);
    public static int Int(JsonNode? node, int fallback = 0)
        => (int)Num(node, fallback);

    /// <summary>取数组元素列表（JsonArray 会返回去掉 null 的可变列表；非数组返回空列表）。</summary>
    public static List<JsonNode?> Array(JsonNode? node)
    {
        // Null elements are dropped, so positions may differ from the source array.
        if (node is JsonArray a)
            return a.Where(x => x != null).ToList();
        return new List<JsonNode?>();
    }
}

/// <summary>统一 JSON 选项（保持 UTF-8 不转义中文）。</summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    public static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
