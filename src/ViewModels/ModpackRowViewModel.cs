/*
 * One bindable modpack list row; only Status and ButtonText notify the view when changed.
 */
using System.Windows.Input;

namespace JalveLia.ViewModels;

public sealed class ModpackRowViewModel : ObservableObject
{
    private string _status = "";
    private string _button = "";

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Meta { get; init; } = "";
    public string Size { get; init; } = "";
    public string Status { get => _status; set => Set(ref _status, value); }
    public string ButtonText { get => _button; set => Set(ref _button, value); }
    public bool Installed { get; set; }
    public ICommand? Command { get; init; }
}
