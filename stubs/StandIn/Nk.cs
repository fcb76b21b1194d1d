namespace StandIn;

static class Nk
{
    public static void Map(WebApplication app, State state)
    {
    }
}
