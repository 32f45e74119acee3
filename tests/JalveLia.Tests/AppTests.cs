using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveLia.ViewModels;
using JalveLia.Views;
using Xunit;
using static JalveLia.Tests.TestSetup;

namespace JalveLia.Tests;

/// <summary>
/// Headless Avalonia tests that start the app through TestSetup.Start and check the window's visual
/// tree after driving the main view model. Commands only queue UI work, so each lookup first
/// flushes the dispatcher and runs layout before searching. The tests step through the sidebar
/// pages, open each kind of dialog, and switch on demo mode through an environment variable to
/// check that the pages fill from demo data.
/// </summary>
public class AppTests
{
    /// <summary>
    /// Runs pending dispatcher jobs and a layout pass first, because a view swapped in by a command
    /// enters the tree only after them. First throws when no such control exists, and that fails
    /// the test.
    /// </summary>
    private static T Find<T>(Window window) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>().First();
    }

    [AvaloniaFact]
    public void Sidebar_OpensEveryPage()
    {
        var (window, vm) = Start();
        // The order matches the page indices 0 to 4 that the loop sends.
        var views = new Func<Control>[]
        {
            () => Find<HomeView>(window), () => Find<ProfileView>(window), () => Find<ChangelogView>(window),
            () => Find<SettingsView>(window), () => Find<AboutView>(window),
        };
        for (var i = 0; i < views.Length; i++)
        {
            // The sidebar buttons send their index as text.
            vm.SelectPageCommand.Execute(i.ToString());
            Assert.NotNull(views[i]());
        }
    }

    [AvaloniaFact]
    public void Dialogs_ShowTheirViews()
    {
        var (window, vm) = Start();
        var dialogs = new (DialogViewModel Dialog, Func<Control> View)[]
        {
            (new MessageDialogViewModel { Title = "t" }, () => Find<MessageDialogView>(window)),
            (new LoginDialogViewModel(), () => Find<LoginDialogView>(window)),
            (new ProgressDialogViewModel(), () => Find<ProgressDialogView>(window)),
            (new JavaDialogViewModel(21), () => Find<JavaDialogView>(window)),
        };
        foreach (var (dialog, view) in dialogs)
        {
            // Not awaited, because each pass closes the dialog itself with Close(0) before the
            // next dialog is shown.
            _ = vm.ShowDialogAsync(dialog);
            // The card's background comes from the theme, so a missing brush leaves it null.
            var card = view().GetVisualDescendants().OfType<Border>().First(b => b.CornerRadius.TopLeft >= 12);
            Assert.NotNull(card.Background);
            dialog.Close(0);
        }
    }

    [AvaloniaFact]
    public void DemoMode_FillsThePages()
    {
        // Set before Start so the app comes up in demo mode, and cleared in finally so later tests
        // in the same process don't inherit it.
        Environment.SetEnvironmentVariable("BRAVELIO_MOCK", "1");
        try
        {
            var (window, vm) = Start();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("12", vm.Home.OnlineText);
            Assert.Equal("主世界", vm.Home.Worlds[0].Kind);
            Assert.Equal("QuasaTia", vm.Profile.Name);
            Assert.Equal(3, vm.Changelog.Releases.Count);
            Assert.Equal("繁花梦整合包", Assert.Single(vm.SettingsPage.Modpacks).Name);
            Assert.Equal("QuasaTia", vm.AccountName);
        }
        finally { Environment.SetEnvironmentVariable("BRAVELIO_MOCK", null); }
    }
}
