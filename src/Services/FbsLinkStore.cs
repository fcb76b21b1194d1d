/*
 * Keeps task-to-code links in one JSON file: every save reads the whole file, replaces one entry
 * and writes it all back, under a lock that reads share.
 */
using System.Text.Json;

namespace GalviVik.Services;

/// <summary>Привязки КИЗ↔задание (fbs-links.json в каталоге данных), по id задания строкой.</summary>
public static class FbsLinkStore
{
    static readonly object Gate = new();
    static string FilePath => Path.Combine(AppPaths.DataDir, "fbs-links.json");

    public static Dictionary<string, FbsLink> ByOrderId()
    {
        // Returns a fresh dictionary, so callers may change it without touching the store.
        lock (Gate) return new Dictionary<string, FbsLink>(Read(), StringComparer.Ordinal);
    }

    /// <summary>Запомнить (или заменить) привязку задания.</summary>
    public static void Save(FbsLink link)
    {
        lock (Gate)
        {
            var all = Read();
            if (link.At.Length == 0) link.At = DateTime.Now.ToString("s");
            // A link with the same OrderId replaces the earlier one; an At already set is kept.
            all[link.OrderId] = link;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, FbsJsonContext.Default.DictionaryStringFbsLink));
        }
    }

    static Dictionary<string, FbsLink> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return new Dictionary<string, FbsLink>(JsonSerializer.Deserialize(File.ReadAllText(FilePath),
                    FbsJsonContext.Default.DictionaryStringFbsLink) ?? new(), StringComparer.Ordinal);
        }
        catch (Exception ex) { Logger.Warn("Привязки КИЗ: файл не прочитан (" + ex.Message + ")"); }
        // A missing or unreadable file gives an empty map; after a failed read, the next Save
        // writes a file holding only the new link.
        return new Dictionary<string, FbsLink>(StringComparer.Ordinal);
    }
}
