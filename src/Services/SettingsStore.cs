/*
 * Resolves settings.json inside the application data directory.
 */
namespace GalviVik.Services;

public static class SettingsStore
{
    public static string ConfigFilePath => Path.Combine(AppPaths.DataDir, "settings.json");
}
