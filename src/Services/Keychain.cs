using System.Diagnostics;

namespace JalveLia.Services;

/// <summary>
/// Secrets in the macOS login keychain through /usr/bin/security. Elsewhere there is no keychain:
/// Read gives "" and Write false, so callers keep their own owner-only file.
/// </summary>
public static class Keychain
{
    private const string Service = "BravelioLauncher";

    public static string Read(string key)
    {
        if (!PlatformInfo.IsMac) return "";
        var (code, output) = Security("find-generic-password", "-s", Service, "-a", key, "-w");
        return code == 0 ? output.TrimEnd('\n') : "";
    }

    public static bool Write(string key, string text)
    {
        if (!PlatformInfo.IsMac) return false;
        // -U updates an existing item instead of failing on it.
        return Security("add-generic-password", "-U", "-s", Service, "-a", key, "-w", text).Code == 0;
    }

    /// <summary>Writes the file so only its owner can read or change it.</summary>
    public static void WriteOwnerOnly(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is narrowed while still empty, so the text never sits in a readable file.
        File.WriteAllText(path, "");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(path, text);
    }

    private static (int Code, string Output) Security(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/security")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return (-1, "");
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return (p.ExitCode, output);
        }
        catch { return (-1, ""); }
    }
}
