namespace GalviVik.Services;

// %AppData%\GalviVik — или каталог из ZENDETRO_DATA_DIR (пробы и тесты пишут во временный).
public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ZENDETRO_DATA_DIR");
            var dir = !string.IsNullOrWhiteSpace(env) ? env : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalviVik");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
