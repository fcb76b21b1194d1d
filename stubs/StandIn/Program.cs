// Stand-in for the remote services GalviVik talks to (Честный знак True API, СУЗ, Национальный каталог,
// Wildberries, the licence server, the update feed), none of which can be reached here. One small
// ASP.NET Core program with in-memory state; each file maps the paths of one service.
// Start: dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5077
// and point the program at it with ZENDETRO_API_URL / ZENDETRO_LICENSE_URL.
namespace StandIn;

public static class StandInHost
{
    /// <summary>Builds and starts the stand-in on the given URL (tests start it in-process).</summary>
    public static WebApplication Start(string url)
    {
        var app = Build([]);
        app.Urls.Add(url);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = new State();
        TrueApi.Map(app, state);
        Suz.Map(app, state);
        Nk.Map(app, state);
        Wb.Map(app, state);
        License.Map(app, state);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}

/// <summary>Shared in-memory state; each service's file adds its own part.</summary>
public sealed partial class State
{
    public readonly object Gate = new();
}
