// Stand-in for Microsoft.Maui.Storage.Preferences and SecureStorage (MAUI Essentials) on Linux:
// values kept in JSON files under $XDG_CONFIG_HOME/FoxNotes (else ~/.config/FoxNotes).
using System.Globalization;
using System.Text.Json;

namespace Microsoft.Maui.Storage;

public interface IPreferences
{
    /// <summary>
    /// sharedName is ignored by every member, so all names share one file, unlike MAUI, which keeps
    /// a separate store per shared name.
    /// </summary>
    bool ContainsKey(string key, string? sharedName = null);
    void Remove(string key, string? sharedName = null);
    void Set<T>(string key, T value, string? sharedName = null);
    T Get<T>(string key, T defaultValue, string? sharedName = null);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new JsonPreferences("preferences.json", restricted: false);
}

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    bool Remove(string key);
}

public static class SecureStorage
{
    public static ISecureStorage Default { get; } = new JsonSecureStorage();
}

internal sealed class JsonSecureStorage : ISecureStorage
{
    /// <summary>
    /// Secrets are kept as plain JSON text, guarded only by user-only file permissions off Windows,
    /// where MAUI's SecureStorage encrypts them with the platform's key store.
    /// </summary>
    private readonly JsonPreferences _store = new("secure-storage.json", restricted: true);

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.ContainsKey(key) ? _store.Get<string?>(key, null) : null);

    public Task SetAsync(string key, string value)
    {
        _store.Set(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var existed = _store.ContainsKey(key);
        _store.Remove(key);
        return existed;
    }
}

internal sealed class JsonPreferences : IPreferences
{
    private readonly string _fileName;
    private readonly bool _restricted;
    private readonly object _gate = new();

    public JsonPreferences(string fileName, bool restricted)
    {
        _fileName = fileName;
        _restricted = restricted;
    }

    // Read on every call, so a test that points XDG_CONFIG_HOME elsewhere sees its own store.
    private string FilePath
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(root, "FoxNotes", _fileName);
        }
    }

    private Dictionary<string, string> Load()
    {
        var path = FilePath;
        if (!File.Exists(path)) return new Dictionary<string, string>();
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    private void Save(Dictionary<string, string> values)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        if (_restricted && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return Load().ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate)
        {
            var values = Load();
            if (values.Remove(key)) Save(values);
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            var values = Load();
            if (value == null) values.Remove(key);
            else values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            Save(values);
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? raw;
        lock (_gate)
        {
            if (!Load().TryGetValue(key, out raw)) return defaultValue;
        }

        try
        {
            return (T)Convert.ChangeType(raw, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }
}
