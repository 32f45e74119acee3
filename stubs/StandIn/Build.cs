// Builds the stand-in's binary sample files from text, so no opaque binary is committed: the game,
// library, mod and pack archives from <data>/build, the JDK package around the java stand-in, and
// PNG skins and capes from the colours in the sign-in data. Everything lands in <data>/files/gen.
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace StandIn;

public static class Build
{
    private static readonly string[] Archives = [".jar", ".zip", ".mrpack"];

    /// <summary>
    /// Mirrors <data>/build into files/gen: a folder named like an archive becomes that archive, a
    /// file is copied; "{base}" and the hash placeholders are filled in, each item once the files it
    /// names exist. Files under assets/sources are also stored as asset objects by their SHA1.
    /// </summary>
    public static void All(Data data, string baseUrl)
    {
        var source = Path.Combine(data.Root, "build");
        var gen = Path.Combine(data.Files, "gen");
        if (Directory.Exists(gen)) Directory.Delete(gen, true);
        Jdk(Path.Combine(gen, "java", "jdk-21.tar.gz"), Path.Combine(AppContext.BaseDirectory, "java"));
        var pending = Items(source).ToList();
        while (pending.Count > 0)
        {
            var ready = pending.Where(item => TextsOf(item).SelectMany(Data.References).All(r => File.Exists(Path.Combine(data.Files, r)))).ToList();
            if (ready.Count == 0) throw new InvalidOperationException("unresolved placeholders in " + pending[0]);
            foreach (var item in ready)
            {
                var target = Path.Combine(gen, Path.GetRelativePath(source, item));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (Directory.Exists(item)) Zip(item, target, text => data.Fill(text, baseUrl));
                else File.WriteAllText(target, data.Fill(File.ReadAllText(item), baseUrl));
                pending.Remove(item);
            }
        }
        var sources = Path.Combine(gen, "assets", "sources");
        foreach (var file in Directory.Exists(sources) ? Directory.EnumerateFiles(sources) : [])
        {
            var hash = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
            var target = Path.Combine(gen, "assets", "objects", hash[..2], hash);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    private static IEnumerable<string> Items(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(folder)) yield return file;
        foreach (var dir in Directory.EnumerateDirectories(folder))
        {
            if (Archives.Contains(Path.GetExtension(dir))) yield return dir;
            else foreach (var item in Items(dir)) yield return item;
        }
    }

    private static IEnumerable<string> TextsOf(string item) => Directory.Exists(item)
        ? Directory.EnumerateFiles(item, "*", SearchOption.AllDirectories).Select(File.ReadAllText)
        : [File.ReadAllText(item)];

    private static void Zip(string folder, string target, Func<string, string> fill)
    {
        using var zip = ZipFile.Open(target, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/'));
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(fill(File.ReadAllText(file))));
        }
    }

    /// <summary>A JDK package for macOS's layout whose bin/java is the java stand-in.</summary>
    public static void Jdk(string target, string java)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var file = File.Create(target);
        using var gzip = new GZipStream(file, CompressionLevel.Optimal);
        using var tar = new TarWriter(gzip, TarEntryFormat.Pax);
        using var script = File.OpenRead(java);
        tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "jdk-21.0.5+11/Contents/Home/bin/java")
        {
            Mode = (UnixFileMode)0b111_101_101,
            DataStream = script,
        });
    }

    /// <summary>A 64x64 skin: head, body, arms and legs filled with the account's colours.</summary>
    public static void Skin(string path, Func<string, string, uint> colour)
    {
        uint skin = colour("skin", "#E0B090"), hair = colour("hair", "#4A3020"), shirt = colour("shirt", "#3060C0"), legs = colour("legs", "#303040");
        var parts = new (int X, int Y, int W, int H, uint C)[]
        {
            (0, 8, 32, 8, skin), (8, 0, 16, 8, hair), (24, 8, 8, 8, hair), (8, 8, 8, 2, hair),
            (10, 12, 1, 1, 0xFF202020), (13, 12, 1, 1, 0xFF202020),
            (16, 16, 24, 16, shirt), (40, 16, 16, 16, shirt), (32, 48, 16, 16, shirt),
            (0, 16, 16, 16, legs), (16, 48, 16, 16, legs),
        };
        Png(path, 64, 64, (x, y) => parts.LastOrDefault(p => x >= p.X && x < p.X + p.W && y >= p.Y && y < p.Y + p.H).C);
    }

    /// <summary>A 64x32 cape in one colour (the cape's own 22x17 area).</summary>
    public static void Cape(string path, uint colour)
        => Png(path, 64, 32, (x, y) => x < 22 && y < 17 ? colour : 0);

    public static uint Colour(string hex)
        => 0xFF000000 | Convert.ToUInt32(hex.TrimStart('#'), 16);

    /// <summary>Writes an RGBA PNG; pixel gives 0xAARRGGBB.</summary>
    public static void Png(string path, int width, int height, Func<int, int, uint> pixel)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                var p = pixel(x, y);
                raw.Write([(byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24)]);
            }
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", packed.ToArray());
        Chunk(file, "IEND", []);
    }

    private static void Chunk(Stream output, string type, byte[] body)
    {
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        output.Write(length);
        output.Write(typed);
        var crc = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
        output.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
