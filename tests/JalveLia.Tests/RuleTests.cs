/*
 * Unit tests of rules that need no server: the launcher version gate with its mac-specific
 * minimum, numeric version comparison, safe ids and sanitized names in DataPaths, and the
 * announcement key that ignores title spacing and level case but not the body.
 */
using JalveLia.Models;
using JalveLia.Services;
using Xunit;

namespace JalveLia.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("1.4.1", true)]
    [InlineData("1.4.0", false)]
    [InlineData("", false)]
    public void VersionGate_BlocksOnlyAboveTheAppVersion(string min, bool blocked)
    {
        // An empty minimum never blocks; the gate blocks only when the minimum is above the app
        // version, 1.4.0 here.
        var gate = new UpdateService().EvaluateGate(new LauncherConfig { MinLauncherVersion = min });
        Assert.Equal(blocked, gate.Blocked);
    }

    [Fact]
    public void VersionGate_TakesTheMacMinimumAndItsPackage()
    {
        // The mac section's MinVersion 1.5 outranks the general 1.0 and brings its own download
        // URL; once the mac section is disabled, the general 1.0 is below the app version and
        // nothing blocks.
        var cfg = new LauncherConfig
        {
            MinLauncherVersion = "1.0",
            Mac = new UpdateInfo { MinVersion = "1.5", DownloadUrl = "https://dl.example/mac.dmg" },
        };
        var gate = new UpdateService().EvaluateGate(cfg);
        Assert.True(gate.Blocked);
        Assert.Equal("1.5", gate.Required);
        Assert.Equal("https://dl.example/mac.dmg", gate.DownloadUrl);
        cfg.Mac.Enabled = false;
        Assert.False(new UpdateService().EvaluateGate(cfg).Blocked);
    }

    /// <summary>
    /// Parts compare as numbers, so 1.10 is above 1.9; a missing part counts as zero, and a suffix
    /// such as -rc1 is ignored.
    /// </summary>
    [Theory]
    [InlineData("26.3.9", "26.5.2", -1)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.2-rc1", "1.2", 0)]
    public void VersionCompare_ComparesNumericParts(string a, string b, int expected)
        => Assert.Equal(expected, VersionCompare.Compare(a, b));

    [Theory]
    [InlineData("fanhua-1.0_x", true)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("", false)]
    public void DataPaths_IsSafeId(string id, bool safe) => Assert.Equal(safe, DataPaths.IsSafeId(id));

    /// <summary>
    /// Slashes become underscores, and ".." or an empty name gets a leading underscore, so the
    /// result is never a parent or empty path segment.
    /// </summary>
    [Theory]
    [InlineData("a/b", "a_b")]
    [InlineData("..", "_..")]
    [InlineData("", "_")]
    public void DataPaths_SanitizeNeverNamesAParent(string name, string expected)
        => Assert.Equal(expected, DataPaths.Sanitize(name));

    [Fact]
    public void AnnouncementGate_KeyFollowsTheBodyNotSpacing()
    {
        var ann = new AnnouncementInfo { Title = "维护", Level = "info", Body = "今晚维护" };
        var key = AnnouncementGate.BuildKey(ann);
        // A trimmed title and a different level case give the same key, while one extra character
        // in the body gives a new one.
        Assert.Equal(key, AnnouncementGate.BuildKey(new AnnouncementInfo { Title = " 维护 ", Level = "INFO", Body = "今晚维护" }));
        Assert.NotEqual(key, AnnouncementGate.BuildKey(new AnnouncementInfo { Title = "维护", Level = "info", Body = "今晚维护。" }));
        AnnouncementGate.MarkConfirmed(key, ann);
        Assert.True(AnnouncementGate.IsConfirmed(key));
    }
}
