/*
 * Builds the launcher's settings page entirely in code: a header, a left navigation column and
 * four sections (launch, download, interface and tools), all inside a scrolling, centered column
 * of fixed width. The view keeps no state of its own. Every value, list, visibility flag and
 * action comes from a binding against the DataContext, so the view model decides which section is
 * showing and what each control does. The navigation buttons and the section panels read the same
 * boolean paths, and small static helpers build the repeated pieces (cards, headings, labels,
 * navigation, theme and tool buttons) so the layout code only has to compose them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace JalveLia.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The constructor only runs PopulateLayout, which builds the whole tree once and assigns it to
    /// Content. Bindings inside that tree stay unresolved until a DataContext is set or inherited.
    /// </summary>
    public SettingsView() => PopulateLayout(this);

    /// <summary>
    /// Builds the whole settings page in code and installs it as the view's content. Every binding
    /// is a string path resolved against the DataContext at runtime, so renaming a view-model
    /// property or command breaks it silently: the control just shows nothing or does nothing.
    /// </summary>
    private static void PopulateLayout(SettingsView view)
    {
        // The "*,Auto" columns let the title block take all the spare width and push the reset
        // button to the right edge at its natural size. The button binds the same ResetCommand as
        // the danger button in the tools section, so both run the same action. Its foreground
        // comes from a dynamic resource, so it follows theme changes without rebuilding the view.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // Spacing 5 separates the page title from its caption line.
                    Spacing = 5,
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "设置" },
                        new TextBlock { Classes = { "caption" }, Text = "启动参数、下载源与界面偏好，改动会立即保存" },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "btn", "plain" },
                    Content = "恢复默认",
                    [!Button.CommandProperty] = new Binding("ResetCommand"),
                    Height = 30,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Text3Brush"),
                },
            },
        };

        // Each navigation button sends a string index from "0" to "3" to SectionCommand and takes
        // the "active" class from the same IsXxxSection path that drives that section's
        // visibility. The highlight and the visible panel therefore stay consistent only as long
        // as the view model keeps those flags in step. No Grid.Column is set, so this panel falls
        // into column 0 of the body grid.
        var navigation = new StackPanel
        {
            Spacing = 1,
            Children =
            {
                SectionButton("启动", "IsLaunchSection", "0"),
                SectionButton("下载", "IsDownloadSection", "1"),
                SectionButton("界面与行为", "IsUiSection", "2"),
                SectionButton("工具", "IsToolSection", "3"),
            },
        };

        // Launch section: account, Java runtime and performance cards. Most rows follow the
        // pattern of a "150,*" grid with a FieldLabel in column 0 and the editor in column 1,
        // which lines up every label column across the cards.
        var launchSection = Section("IsLaunchSection",
            Card(15,
                Heading("账户"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Children =
                    {
                        FieldLabel("玩家名"),
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBox.TextProperty] = new Binding("PlayerName", BindingMode.OneWay),
                            IsReadOnly = true,
                            Classes = { "flat" },
                            Width = 280,
                            HorizontalAlignment = HorizontalAlignment.Left,
                        },
                        new TextBlock
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 1,
                            Text = "来自 Microsoft 账户，启动时自动校验",
                            Classes = { "small" },
                            Margin = new Thickness(0, 5, 0, 0),
                        },
                    },
                }),
            Card(15,
                Heading("Java 运行时"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("运行时"),
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 7,
                            Children =
                            {
                                new Grid
                                {
                                    // The "*,Auto,Auto" columns give the runtime combo box all the
                                    // width left over after the two buttons. ColumnSpacing 8 keeps
                                    // the three controls apart without per-control margins.
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                    ColumnSpacing = 8,
                                    Children =
                                    {
                                        new ComboBox
                                        {
                                            // SelectedJavaIndex is a position in JavaOptions,
                                            // bound two-way. If the view model reorders or
                                            // replaces that list, it must also adjust the index,
                                            // or a different runtime appears selected.
                                            Classes = { "flat" },
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("JavaOptions"),
                                            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedJavaIndex", BindingMode.TwoWay),
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Classes = { "btn", "ghost" },
                                            Content = "扫描",
                                            [!Button.CommandProperty] = new Binding("ScanJavaCommand"),
                                            Height = 34,
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Classes = { "btn", "ghost" },
                                            Content = "选择…",
                                            [!Button.CommandProperty] = new Binding("PickJavaCommand"),
                                            Height = 34,
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("JavaHint"),
                                    Classes = { "small" },
                                },
                            },
                        },
                    },
                }),
            Card(16,
                Heading("性能与画面"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // This label is built inline instead of with FieldLabel. The right
                            // column here stacks a slider row over a caption, so the label is
                            // top-aligned with a 7 px offset to sit level with the slider rather
                            // than centered across both rows.
                            Text = "游戏内存",
                            FontSize = 12.5,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 7, 0, 0),
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 5,
                            Children =
                            {
                                new Grid
                                {
                                    // The value text sits in an Auto column next to a fixed-width
                                    // TextBlock, so the slider keeps the same length while the
                                    // text changes.
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    ColumnSpacing = 14,
                                    Children =
                                    {
                                        new Slider
                                        {
                                            // The lower bound is fixed at 512 here, while the
                                            // upper bound comes from MaxMemory. With snapping on
                                            // and TickFrequency 256, a dragged value lands on the
                                            // nearest tick: 1100 becomes 1024, because 1024 is
                                            // closer than 1280. MemoryValue is two-way, so each
                                            // snapped value is written back to the view model.
                                            Minimum = 512,
                                            [!RangeBase.MaximumProperty] = new Binding("MaxMemory"),
                                            [!RangeBase.ValueProperty] = new Binding("MemoryValue", BindingMode.TwoWay),
                                            TickFrequency = 256,
                                            IsSnapToTickEnabled = true,
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            [!TextBlock.TextProperty] = new Binding("MemoryText"),
                                            FontSize = 12.5,
                                            FontWeight = FontWeight.Medium,
                                            Width = 78,
                                            TextAlignment = TextAlignment.Right,
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("MemoryCaption"),
                                    Classes = { "small" },
                                },
                            },
                        },
                    },
                },
                new Border
                {
                    Height = 1,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("HairlineBrush"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("窗口分辨率"),
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 14,
                            Children =
                            {
                                new ComboBox
                                {
                                    // Despite its name, SelectedResolution is bound to
                                    // SelectedIndex, so it holds a position in Resolutions, not a
                                    // resolution value.
                                    Classes = { "flat" },
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Resolutions"),
                                    Width = 200,
                                    [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedResolution", BindingMode.TwoWay),
                                },
                                new CheckBox
                                {
                                    Content = "全屏启动",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("Fullscreen", BindingMode.TwoWay),
                                },
                            },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("进服行为"),
                        new CheckBox
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "启动后自动进入繁花梦服务器",
                            [!ToggleButton.IsCheckedProperty] = new Binding("AutoConnect", BindingMode.TwoWay),
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Like the memory label, this one is top-aligned with a fixed offset
                            // (8 px) because its right column has two rows: the text box and a
                            // hint below it. AcceptsReturn false keeps the arguments on a single
                            // line.
                            Text = "JVM 参数",
                            FontSize = 12.5,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 8, 0, 0),
                        },
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBox.TextProperty] = new Binding("JvmArgs", BindingMode.TwoWay),
                            Classes = { "flat" },
                            Watermark = "可选，例如 -XX:+UseZGC",
                            AcceptsReturn = false,
                        },
                        new TextBlock
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 1,
                            Classes = { "small" },
                            Margin = new Thickness(0, 5, 0, 0),
                            Text = "启动器已内置 G1 优化参数；这里只追加自定义参数。",
                        },
                    },
                }));

        // Each modpack row is built by BuildItemRow when the template is applied to an item, not
        // up front.
        var modpackList = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Modpacks"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildItemRow()),
        };

        // Download section. SourceIndex is a position in DownloadSources. The hint under the combo
        // box uses a 150 px left margin to line up with the "150,*" field column above it. In the
        // modpack card, the empty-state border binds "!HasModpacks", which Avalonia's binding
        // syntax treats as a negation, so it shows only when HasModpacks is false. That flag is
        // separate from the Modpacks collection, so the list and the empty notice agree only if
        // the view model keeps them in step.
        var downloadSection = Section("IsDownloadSection",
            Card(15,
                Heading("下载源"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("资源与依赖"),
                        new ComboBox
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "flat" },
                            [!ItemsControl.ItemsSourceProperty] = new Binding("DownloadSources"),
                            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SourceIndex", BindingMode.TwoWay),
                            Width = 280,
                            HorizontalAlignment = HorizontalAlignment.Left,
                        },
                    },
                },
                new TextBlock
                {
                    Text = "BMCLAPI 镜像对国内网络更稳；官方源适合排查镜像同步问题。下载会校验 SHA1。",
                    Classes = { "small" },
                    Margin = new Thickness(150, 0, 0, 0),
                }),
            Card(12,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Heading("整合包"),
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "btn", "plain" },
                            Content = "刷新",
                            Height = 24,
                            [!Button.CommandProperty] = new Binding("RefreshPacksCommand"),
                            FontSize = 11,
                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("PrimaryBrush"),
                        },
                    },
                },
                modpackList,
                new Border
                {
                    Classes = { "sink" },
                    Padding = new Thickness(14, 12),
                    [!Visual.IsVisibleProperty] = new Binding("!HasModpacks"),
                    Child = new TextBlock
                    {
                        Text = "服务端暂未下发整合包，启动时会自动安装原版 26.3。",
                        Classes = { "caption" },
                        TextWrapping = TextWrapping.Wrap,
                    },
                }),
            Card(12,
                Heading("下载缓存"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // The cache card pairs a size readout with a clear button. The
                            // "*,Auto" grid lets the description wrap or stretch while the button
                            // stays at the right edge, vertically centered.
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock
                                {
                                    // CacheSize is shown as provided, as display text. Any
                                    // formatting of the size is up to the view model.
                                    [!TextBlock.TextProperty] = new Binding("CacheSize"),
                                    FontSize = 17,
                                    FontWeight = FontWeight.SemiBold,
                                },
                                new TextBlock { Text = "整合包与 Java 安装包的本地缓存，可随时清理", Classes = { "small" } },
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "btn", "ghost" },
                            Content = "清理缓存",
                            [!Button.CommandProperty] = new Binding("ClearCacheCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                }));

        // Interface section. The three theme buttons send "0", "1" and "2" to SetThemeCommand, and
        // each takes "active" from its own IsThemeXxx path, forming a segmented control. The
        // container's background is set locally from SinkStrongBrush, so it takes precedence over
        // a background that the "sink" style might set. ReduceMotion and AlwaysOnTop are plain
        // two-way checkbox bindings.
        var uiSection = Section("IsUiSection",
            Card(16,
                Heading("外观"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("主题"),
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "sink" },
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(3),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("SinkStrongBrush"),
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 2,
                                Children =
                                {
                                    ThemeButton("跟随系统", "IsThemeSystem", "0"),
                                    ThemeButton("浅色", "IsThemeLight", "1"),
                                    ThemeButton("深色", "IsThemeDark", "2"),
                                },
                            },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("动效"),
                        new CheckBox
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "减少动态效果",
                            [!ToggleButton.IsCheckedProperty] = new Binding("ReduceMotion", BindingMode.TwoWay),
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Children =
                    {
                        FieldLabel("窗口"),
                        new CheckBox
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "窗口置顶，始终显示在其他应用上方",
                            [!ToggleButton.IsCheckedProperty] = new Binding("AlwaysOnTop", BindingMode.TwoWay),
                        },
                    },
                }),
            Card(12,
                Heading("数据"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Spacing 4 groups the data-directory title and its description as one
                            // block beside the button that runs OpenDataCommand.
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "启动器数据目录", FontSize = 12.5 },
                                new TextBlock { Text = "设置、登录凭据、日志、Java 与缓存都在这里。", Classes = { "small" } },
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "btn", "ghost" },
                            Content = "打开目录",
                            [!Button.CommandProperty] = new Binding("OpenDataCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                }));

        // Tools section. The shortcuts use a 2×2 "*,*" grid, and each ToolButton receives its row
        // and column explicitly, so the order of the four calls does not affect placement. Both
        // columns share the width equally.
        var toolSection = Section("IsToolSection",
            Card(14,
                Heading("快捷入口"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    ColumnSpacing = 10,
                    RowSpacing = 10,
                    Children =
                    {
                        ToolButton("打开游戏目录", "OpenGameCommand", 0, 0),
                        ToolButton("启动器日志", "OpenLauncherLogCommand", 0, 1),
                        ToolButton("游戏日志目录", "OpenGameLogCommand", 1, 0),
                        ToolButton("检查更新", "CheckUpdateCommand", 1, 1),
                    },
                }),
            Card(12,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Heading("诊断"),
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "btn", "ghost" },
                            Content = "复制诊断信息",
                            Height = 28,
                            [!Button.CommandProperty] = new Binding("CopyDiagCommand"),
                        },
                    },
                },
                new TextBlock
                {
                    Text = "遇到启动问题时，把诊断信息发给管理员可以快速定位。不会包含登录令牌。",
                    Classes = { "caption" },
                    TextWrapping = TextWrapping.Wrap,
                }),
            Card(12,
                Heading("维护"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // The maintenance card's button uses the "danger" class but binds the
                            // same ResetCommand as the header's plain reset button. Restyling one
                            // does not change what either does.
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "恢复默认设置", FontSize = 12.5 },
                                new TextBlock { Text = "重置内存、分辨率、Java 与界面选项；账号与存档不受影响。", Classes = { "small" } },
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "btn", "danger" },
                            Content = "恢复默认",
                            [!Button.CommandProperty] = new Binding("ResetCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Height = 30,
                        },
                    },
                }));

        // The navigation sits in the 156 px column. All four sections set Grid.Column 1 themselves
        // and share that single cell, so they overlap, and only their IsVisible bindings keep more
        // than one from showing. If two section flags are true at once, both panels are drawn on
        // top of each other.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("156,*"),
            ColumnSpacing = 26,
            Children = { navigation, launchSection, downloadSection, uiSection, toolSection },
        };

        // The page is a 920 px-wide column centered in the view. The vertical scrollbar appears
        // only when the content is taller than the viewport. The top and bottom margins (30 and
        // 44) pad the scrolled content itself, not the viewport.
        view.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Width = 920,
                Margin = new Thickness(0, 30, 0, 44),
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 20,
                Children = { header, body },
            },
        };

        // Creates a fresh name scope for this view. No control in the tree above is given a Name,
        // so it receives no entries.
        var nameScope = new NameScope();
        // Attaching the scope to the view makes it the scope that name lookups from this view
        // start in.
        NameScope.SetNameScope(view, nameScope);
        // Completing the scope marks it as finished, so it accepts no further registrations. This
        // happens only after Content has been assigned.
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one navigation entry. The parameter is passed as a string, so SectionCommand receives
    /// "0" to "3" rather than integers. All entries share one command, and the parameter alone
    /// tells them apart.
    /// </summary>
    private static Button SectionButton(string text, string activePath, string parameter)
    {
        // Left-aligned content keeps the labels flush in the 156 px navigation column. The "nav"
        // class supplies the rest of the look.
        var button = new Button
        {
            Height = 34,
            Content = text,
            Classes = { "nav" },
            [!Button.CommandProperty] = new Binding("SectionCommand"),
            CommandParameter = parameter,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // BindClass adds the "active" class while the bound path is true and removes it while it
        // is false. This is the only link between the button's highlight and the view model's
        // current section. The null argument passes no anchor for the binding.
        button.BindClass("active", new Binding(activePath), null);
        return button;
    }

    /// <summary>
    /// Builds one segment of the theme switcher. As with the navigation buttons, the parameter is a
    /// string and all segments share SetThemeCommand.
    /// </summary>
    private static Button ThemeButton(string text, string activePath, string parameter)
    {
        // The "seg" class styles the button as a segment. There are no fixed sizes here, so each
        // segment sizes to its text inside the horizontal panel.
        var button = new Button
        {
            Classes = { "seg" },
            Content = text,
            [!Button.CommandProperty] = new Binding("SetThemeCommand"),
            CommandParameter = parameter,
        };
        // Same mechanism as in SectionButton: the "active" class follows the IsThemeXxx flag, so
        // the highlighted segment is whatever the view model reports, not the last one clicked.
        button.BindClass("active", new Binding(activePath), null);
        return button;
    }

    /// <summary>
    /// Builds one shortcut button at an explicit cell of the tools grid. The command path is the
    /// only thing that varies its behaviour, and a path with no matching property on the
    /// DataContext leaves the button without a command.
    /// </summary>
    private static Button ToolButton(string text, string commandPath, int row, int column)
    {
        // Horizontal stretch makes the button fill its "*" column, so the two buttons in each row
        // are equally wide regardless of label length.
        return new Button
        {
            [Grid.RowProperty] = row,
            [Grid.ColumnProperty] = column,
            Classes = { "btn", "ghost" },
            Content = text,
            [!Button.CommandProperty] = new Binding(commandPath),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// Wraps a section's cards in one panel. The panel sets its own Grid.Column 1, so any section
    /// built here lands in the body grid's content column. Its visibility follows the given path.
    /// Cards appear in the order they are passed.
    /// </summary>
    private static StackPanel Section(string visiblePath, params Control[] cards)
    {
        // The 14 px spacing separates the cards within a section. The Grid.Column setting takes
        // effect only because the panel is later added to the body grid.
        var panel = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 14,
            [!Visual.IsVisibleProperty] = new Binding(visiblePath),
        };
        // AddRange keeps the argument order, so the first card given appears at the top.
        panel.Children.AddRange(cards);
        return panel;
    }

    /// <summary>
    /// Wraps the given children in a StackPanel with the requested spacing, inside a "card" border
    /// with fixed padding of 20 horizontally and 18 vertically. Callers pick the spacing per card
    /// (12 to 16 here) to set how loosely its rows sit.
    /// </summary>
    private static Border Card(double spacing, params Control[] children)
    {
        // The spacing applies between every pair of children, so a card with four rows gets three
        // gaps of that size.
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        // The border gets only the "card" class and padding. Background, corners and any other
        // card styling come from styles matching that class.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(20, 18),
            Child = panel,
        };
    }

    /// <summary>
    /// Section titles within cards. Their size and weight come entirely from the "h3" style class.
    /// </summary>
    private static TextBlock Heading(string text)
    {
        // Nothing is set but the class and the text, so changing the "h3" style restyles every
        // card heading at once.
        return new TextBlock { Classes = { "h3" }, Text = text };
    }

    /// <summary>
    /// Builds the left-hand label of a "150,*" field row. It sets no grid position, so it stays in
    /// row 0, column 0 of whatever grid it is added to.
    /// </summary>
    private static TextBlock FieldLabel(string text)
    {
        // Centered vertically, which suits single-line editors. Rows whose editor stacks extra
        // lines use an inline top-aligned TextBlock instead.
        return new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
