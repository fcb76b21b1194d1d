namespace StandIn;

static class License
{
    public static void Map(WebApplication app, State state)
    {
    }
}
