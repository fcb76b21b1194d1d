namespace GalviVik.Services;

// ZENDETRO_API_URL (например http://127.0.0.1:5077): подменяет схему и хост удалённой базы —
// так программа ходит в заглушку (stubs/StandIn). Не задана — адрес остаётся как есть.
public static class ApiUrl
{
    public static string Rebase(string url)
    {
        var env = (Environment.GetEnvironmentVariable("ZENDETRO_API_URL") ?? "").Trim().TrimEnd('/');
        if (env.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        return env + u.PathAndQuery.TrimEnd('/');
    }
}
