/*
 * Loads the JSON file into the cache only on the first read, under one lock. Readers always get a
 * copy of the cache. A write merges into a copy, rewrites the whole file and then swaps that copy
 * in as the cache.
 */
using System.Text.Json;

namespace GalviVik.Services;

/// <summary>
/// Словарь «id задания → строка» в JSON-файле каталога данных с кэшем в памяти
/// (ручные КИЗ, стикеры). Invalidate сбрасывает кэш — следующее чтение идёт с диска.
/// </summary>
internal sealed class StringMapFile(string fileName, string what)
{
    readonly object _gate = new();
    Dictionary<string, string>? _cache;
    string FilePath => Path.Combine(AppPaths.DataDir, fileName);

    public Dictionary<string, string> All()
    {
        lock (_gate)
        {
            // The empty cache is set before reading, so a missing or unreadable file leaves an
            // empty map. That map stays until Invalidate, and the warning is logged once rather
            // than on every call.
            if (_cache == null)
            {
                _cache = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var kv in JsonSerializer.Deserialize(File.ReadAllText(FilePath), LicenseJsonContext.Default.DictionaryStringString) ?? new())
                            _cache[kv.Key] = kv.Value;
                }
                catch (Exception ex) { Logger.Warn($"{what}: файл не прочитан ({ex.Message})"); }
            }
            // The caller gets a copy, so changes to it never reach the cache.
            return new Dictionary<string, string>(_cache, StringComparer.Ordinal);
        }
    }

    public string Get(string key) => All().TryGetValue(key, out var v) ? v : "";

    /// <summary>Пустое значение убирает запись.</summary>
    public void Set(IEnumerable<KeyValuePair<string, string>> items)
    {
        lock (_gate)
        {
            // All() takes the same lock again, which is allowed because lock is reentrant. The
            // cache is replaced only after WriteAllText returns, so a failed write leaves the old
            // cache in place.
            var all = All();
            foreach (var kv in items)
                if (kv.Value.Length == 0) all.Remove(kv.Key); else all[kv.Key] = kv.Value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, LicenseJsonContext.Default.DictionaryStringString));
            _cache = all;
        }
    }

    public void Invalidate() { lock (_gate) _cache = null; }
}
