namespace StandIn;

static class Suz
{
    public static void Map(WebApplication app, State state)
    {
    }
}
