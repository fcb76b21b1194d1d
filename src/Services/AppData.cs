/*
 * Loads and saves application settings as JSON through SettingsJsonContext. The goods list is
 * always taken from the catalog database, not from the JSON file.
 */
using System.Text.Json;
using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>Настройки (settings.json) и товары каталога: загрузка и сохранение.</summary>
public static class AppData
{
    public static AppSettings Load()
    {
        AppSettings s;
        try
        {
            var path = SettingsStore.ConfigFilePath;
            s = File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), SettingsJsonContext.Default.AppSettings) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex)
        {
            // Any read or parse error falls back to defaults instead of stopping startup.
            Logger.Warn("Настройки не прочитаны, взяты по умолчанию (" + ex.Message + ")");
            s = new AppSettings();
        }
        // Старый формат без кабинетов переводится в «Основной»; изменения сразу сохраняются.
        bool changed = Cabinets.MigrateIfNeeded(s);
        changed |= Cabinets.EnsureIds(s);
        changed |= Cabinets.EnsureSettings(s);
        // The file is rewritten only when one of the three cabinet steps changed something.
        if (changed) Save(s);
        s.Goods = CatalogStore.LoadGoods();
        return s;
    }

    public static void Save(AppSettings s)
    {
        // The active cabinet first captures the current values, so its stored copy matches the
        // top-level fields written to the file.
        var active = Cabinets.Active(s);
        if (active != null)
        {
            active.CaptureFrom(s);
            active.Settings.CaptureFrom(s);
        }
        var path = SettingsStore.ConfigFilePath;
        File.WriteAllText(path, JsonSerializer.Serialize(s, SettingsJsonContext.Default.AppSettings));
    }
}
