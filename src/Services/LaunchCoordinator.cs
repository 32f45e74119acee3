using JalveLia.Models;

namespace JalveLia.Services;

public sealed class LaunchCoordinator
{
    private readonly ApiClient _api;
    private readonly ModpackService _packs;
    private readonly LauncherSettings _settings;

    public LaunchCoordinator(ApiClient api, ModpackService packs, LauncherSettings settings)
    {
        _api = api;
        _packs = packs;
        _settings = settings;
    }

    public Task<AuthSession?> LoginAsync() => Task.FromResult<AuthSession?>(null);

    public Task<bool> LaunchAsync(Func<Task<LauncherConfig>> getConfig) => Task.FromResult(false);
}
