namespace GalviVik.Models;

/// <summary>
/// ZENDETRO_API_URL (например http://127.0.0.1:5077): если задан, заменяет схему и хост каждого
/// удалённого адреса (ЧЗ, СУЗ, НК, WB), путь остаётся. Не задан — адрес без изменений.
/// </summary>
public static class ApiHost
{
    public static string Of(string url)
    {
        var env = Environment.GetEnvironmentVariable("ZENDETRO_API_URL");
        if (string.IsNullOrWhiteSpace(env)) return url;
        var u = new Uri(url);
        return env.Trim().TrimEnd('/') + u.PathAndQuery.TrimEnd('/');
    }
}
