namespace StandIn;

static class Wb
{
    public static void Map(WebApplication app, State state)
    {
    }
}
