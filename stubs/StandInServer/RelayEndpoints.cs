// Stand-in for the broadcast room relay (/api/rooms, /ws). Filled by its issue.
namespace StandInServer;

public static class RelayEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
