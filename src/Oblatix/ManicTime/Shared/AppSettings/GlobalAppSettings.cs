using System.Reactive.Disposables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", null);
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

/// <summary>
/// Where the stored settings scopes are read from and written to.
/// </summary>
public interface IDynamicSettingsSource
{
    IReadOnlyDictionary<SettingsScope, DynamicSettings> LoadScopes();

    Task SaveScopeAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken);
}

/// <summary>
/// A read-only view of the settings.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    JToken GetValue(string key);
}

internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly IReadOnlyList<DynamicSettings> _layers;

    public GlobalAppSettingsSnapshot(IReadOnlyList<DynamicSettings> layers)
    {
        _layers = layers;
    }

    public JToken GetValue(string key) => _layers.Select(a => a.Get(key)).FirstOrDefault(a => a != null);
}

/// <summary>
/// The settings of the server: the defaults of Settings.json beside the binary, over them the
/// global scope, over that the scope of the current user context; every scope is stored.
/// </summary>
public class GlobalAppSettings
{
    private readonly DynamicSettings _defaults;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    private IDynamicSettingsSource _source;
    private Dictionary<SettingsScope, DynamicSettings> _scopes = new();

    public GlobalAppSettings(DynamicSettings defaults)
    {
        _defaults = defaults;
    }

    public static DynamicSettings LoadDefaults() =>
        new(JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings.json"))));

    public void AttachSource(IDynamicSettingsSource source)
    {
        _scopes = new Dictionary<SettingsScope, DynamicSettings>(source.LoadScopes());
        _source = source;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshot(null, true);

    /// <summary>
    /// selectScopes picks the scope sets to read from the loaded sources (all when null);
    /// includeContextScope puts the current user context's scope over the global one.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(
        Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]> selectScopes,
        bool includeContextScope)
    {
        IReadOnlyDictionary<SettingsScope, DynamicSettings> scopes = _scopes;
        var sets = selectScopes?.Invoke(new[] { (_source, scopes) }) ?? new[] { scopes };
        var contextScope = includeContextScope ? UserContext.Current?.SettingsScope : null;
        var order = contextScope == null ? new[] { SettingsScope.Global } : new[] { contextScope, SettingsScope.Global };
        var layers = order.SelectMany(scope => sets.Select(set => set.GetValueOrDefault(scope))).Where(a => a != null).Append(_defaults);
        return new GlobalAppSettingsSnapshot(layers.ToArray());
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(new[] { SettingsScope.Global }, cancellationToken);

    /// <summary>
    /// An updater of the current user context's scope, or of the global scope outside one.
    /// </summary>
    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(new[] { UserContext.Current?.SettingsScope ?? SettingsScope.Global }, cancellationToken);

    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        var scope = scopes.Single();
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var settings = _scopes.TryGetValue(scope, out var stored) ? stored.Clone() : new DynamicSettings();
        return new GlobalAppSettingsUpdater(this, scope, settings, () => _updateLock.Release());
    }

    internal async Task CommitAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        if (_source != null)
            await _source.SaveScopeAsync(scope, settings, cancellationToken).ConfigureAwait(false);
        _scopes = new Dictionary<SettingsScope, DynamicSettings>(_scopes) { [scope] = settings.Clone() };

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
            subscribers = _subscribers.ToArray();
        foreach (var subscriber in subscribers)
            subscriber(GetSnapshot(null, false));
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
            _subscribers.Add(onChanged);
        return Disposable.Create(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(onChanged);
        });
    }
}

/// <summary>
/// Edits one stored scope; its reads see that scope alone. Nothing is stored until CommitAsync, and
/// Dispose lets the next updater in.
/// </summary>
public class GlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    private readonly GlobalAppSettings _owner;
    private readonly SettingsScope _scope;
    private readonly DynamicSettings _settings;
    private Action _release;

    public GlobalAppSettingsUpdater(GlobalAppSettings owner, SettingsScope scope, DynamicSettings settings, Action release)
    {
        _owner = owner;
        _scope = scope;
        _settings = settings;
        _release = release;
    }

    public JToken GetValue(string key) => _settings.Get(key);

    private static readonly JsonSerializer s_serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

    /// <summary>
    /// Sets the value, its properties named in camelCase as the keys are.
    /// </summary>
    public void Set(string key, object value) => _settings.Set(key, value == null ? JValue.CreateNull() : JToken.FromObject(value, s_serializer));

    public void Delete(string key) => _settings.Delete(key);

    public string[] GetAllRootKeys() => _settings.Root.Properties().Select(a => a.Name).ToArray();

    public Task CommitAsync(CancellationToken cancellationToken = default) => _owner.CommitAsync(_scope, _settings, cancellationToken);

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
