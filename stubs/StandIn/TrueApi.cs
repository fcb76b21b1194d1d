namespace StandIn;

static class TrueApi
{
    public static void Map(WebApplication app, State state)
    {
    }
}
