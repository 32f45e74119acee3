/*
 * Exercises AuthService and the profile page through a StandInServer's sign-in endpoints. The
 * device-code flow shows a code and link, completes when the test opens the link, and saves an
 * owner-only auth.json that a restarted program reads back. Other tests cover cancelling and
 * declining, cape switching, hiding and refresh, and logout. They also check the slim skin
 * preview's rendered pixels, token renewal within ten minutes of expiry, and each sign-in error
 * message. The constructor calls ResetState before every test.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using JalveLia.Controls;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;
using static JalveLia.Tests.TestSetup;

namespace JalveLia.Tests;

/// <summary>Sign-in, profile and token renewal against the sign-in stand-in.</summary>
public class SignInTests
{
    public SignInTests() => ResetState();

    [AvaloniaFact]
    public async Task SignIn_ShowsThePlayerAndSurvivesARestart()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        vm.Profile.LoginCommand.Execute(null);
        var dialog = await DialogOf<LoginDialogViewModel>(vm);
        Assert.Equal(server.Url + "/link", dialog.VerificationUri);
        // The countdown starts from fifteen minutes, so it must read between 14:00 and 15:59 when
        // the test sees it.
        Assert.Matches("^代码 1[45]:[0-5][0-9] 后过期$", dialog.Countdown);
        // Opening the link with the user code approves it on the server; the polling sign-in then
        // finishes and closes the dialog.
        server.OpenLink(dialog.UserCode);
        await WaitFor(() => vm.Profile.IsLoggedIn && vm.Dialog == null, "the sign-in");

        Assert.Equal(("QuasaTia", "Microsoft 正版", true), (vm.AccountName, vm.AccountSubtitle, vm.HasAvatar));
        Assert.Equal(new[] { "使用中", "启用" }, vm.Profile.Capes.Select(c => c.ActionText));
        Assert.True(vm.Profile.Capes.All(c => c.HasImage));
        Assert.Equal("QuasaTia", SettingsStore.Load().AccountName);
        // The saved access token must not appear in the diagnostics text, and the auth file must
        // be readable and writable only by its owner.
        Assert.DoesNotContain(AuthService.Shared.LoadSaved()!.McAccessToken, vm.About.Diagnostics());
        var file = Path.Combine(DataPaths.LauncherRoot, "auth.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));

        // A fresh Start reads the saved account back, so the sign-in survives a restart.
        var (_, again) = Start();
        Assert.Equal("QuasaTia", again.AccountName);
    }

    [AvaloniaFact]
    public async Task Cancel_EndsQuietly_AndADeclineInAMessage()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        // LoginAsync is kept un-awaited so its dialog can be driven; cancelling completes it with
        // null and shows no error dialog.
        var login = vm.Coordinator.LoginAsync();
        (await DialogOf<LoginDialogViewModel>(vm)).CancelCommand.Execute(null);
        Assert.Null(await login);
        await WaitFor(() => vm.Dialog == null, "the closed dialog");
        Assert.False(vm.Profile.IsLoggedIn);

        login = vm.Coordinator.LoginAsync();
        // The decline action makes the server refuse; the error dialog appears, and the login
        // result is null once it is closed.
        server.OpenLink((await DialogOf<LoginDialogViewModel>(vm)).UserCode, "&action=decline");
        var error = await DialogOf<MessageDialogViewModel>(vm);
        Assert.Equal(("登录失败", "登录已被取消"), (error.Title, error.Body));
        error.Close(1);
        Assert.Null(await login);
    }

    [AvaloniaFact]
    public async Task Profile_CapesRefreshAndLogout()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        await SignInAsync(server, vm);
        var profile = vm.Profile;

        // Capes[1] starts inactive, and its command makes it the active cape.
        profile.Capes[1].Command!.Execute(null);
        await WaitFor(() => profile.Capes[1].IsActive, "the switched cape");
        profile.HideCapeCommand.Execute(null);
        await WaitFor(() => profile.Capes.All(c => !c.IsActive), "the hidden cape");
        // The stand-in's profile follows, so a refresh keeps the cape hidden.
        profile.RefreshProfileCommand.Execute(null);
        await WaitFor(() => vm.ToastText == "资料已刷新", "the refresh");
        Assert.True(AuthService.Shared.LoadSaved()!.Capes.All(c => !c.Active));

        // Logout asks first; closing with 1 goes ahead and clears both the shown account and the
        // saved session.
        vm.Profile.LogoutCommand.Execute(null);
        (await DialogOf<MessageDialogViewModel>(vm)).Close(1);
        await WaitFor(() => !profile.IsLoggedIn, "the logout");
        Assert.Equal("未登录", vm.AccountName);
        Assert.Null(AuthService.Shared.LoadSaved());
    }

    [AvaloniaFact]
    public void SlimSkin_ArmsMeetTheTorso_AndTheFigureIsCentred()
    {
        var skin = Path.Combine(DataRoot, "slim-skin.png");
        // Fills the whole 64 × 64 skin with one opaque colour, so any drawn figure pixel differs
        // from the white background.
        StandIn.Build.Png(skin, 64, 64, (_, _) => 0xFFD0507A);
        // At scale 10 each figure unit is ten pixels; row 150 crosses the arms and the torso.
        var window = new Window { Width = 160, Height = 320, Background = Brushes.White, Content = new SkinPreview { SkinPath = skin, Slim = true } };
        window.Show();
        using var frame = window.CaptureRenderedFrame()!.Lock();
        // Samples the centre pixel of each of the 16 ten-pixel units on row 150, with alpha masked
        // off: white marks a gap and anything else marks the figure. The expected row has one gap
        // at each edge and none where the slim arms meet the torso.
        var row = string.Concat(Enumerable.Range(0, 16).Select(unit =>
            (Marshal.ReadInt32(frame.Address, 150 * frame.RowBytes + (unit * 10 + 5) * 4) & 0xFFFFFF) == 0xFFFFFF ? '.' : '#'));
        Assert.Equal(".##############.", row);
    }

    [Fact]
    public async Task Renewal_OnlyWithinTenMinutesOfExpiry()
    {
        using var server = new StandInServer();
        // A 300-second token lifetime is inside the ten-minute window, so the first
        // EnsureValidAsync renews and also saves the new token.
        server.Edit("signin/accounts.json", s => s["tokenLifetime"] = 300);
        var session = await AuthService.Shared.DeviceLoginAsync(p => server.OpenLink(p.UserCode), default);
        var token = session.McAccessToken;
        var renewed = await AuthService.Shared.EnsureValidAsync(session);
        Assert.NotEqual(token, renewed.McAccessToken);
        Assert.Equal(renewed.McAccessToken, AuthService.Shared.LoadSaved()!.McAccessToken);

        // 601 seconds left is just outside the window, so the token is kept. An expired token with
        // an unknown refresh token then fails with the sign-in-again message.
        renewed.McTokenExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 601;
        Assert.Equal(renewed.McAccessToken, (await AuthService.Shared.EnsureValidAsync(renewed)).McAccessToken);

        renewed.McTokenExpiresAtUtc = 0;
        renewed.RefreshToken = "rt-unknown";
        var ex = await Assert.ThrowsAsync<AuthService.AuthException>(() => AuthService.Shared.EnsureValidAsync(renewed));
        Assert.Equal("登录已过期，请重新登录", ex.Message);
    }

    [Theory]
    [InlineData("&action=decline", 900, "登录已被取消")]
    [InlineData("&action=forget", 900, "登录代码无效，请重新开始登录")]
    [InlineData("&action=wait", 1, "登录代码已过期，请重新开始登录")]
    [InlineData("&account=NoXbox", 900, "该微软账户没有 Xbox 档案，请先在 Xbox 官网创建档案")]
    [InlineData("&account=NoJava", 900, "该账户没有 Minecraft: Java 版档案")]
    public async Task SignIn_ErrorPaths(string action, int lifetime, string message)
    {
        using var server = new StandInServer();
        server.Edit("signin/accounts.json", s =>
        {
            s["deviceCodeLifetime"] = lifetime;
            // Adds one account with an xerr value and one marked noProfile; together with the
            // one-second device code lifetime for wait, these reach each error path.
            s["accounts"]!.AsArray().Add(new JsonObject { ["name"] = "NoXbox", ["xerr"] = 2148916233 });
            s["accounts"]!.AsArray().Add(new JsonObject { ["name"] = "NoJava", ["uuid"] = "0f9e8d7c6b5a49384726150f1e2d3c4b", ["noProfile"] = true });
        });
        var ex = await Assert.ThrowsAsync<AuthService.AuthException>(() =>
            AuthService.Shared.DeviceLoginAsync(p => { if (action != "&action=wait") server.OpenLink(p.UserCode, action); }, default));
        Assert.Equal(message, ex.Message);
        Assert.Null(AuthService.Shared.LoadSaved());
    }
}
