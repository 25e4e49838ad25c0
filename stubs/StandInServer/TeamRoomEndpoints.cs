// Stand-in for the team room server (/team/rooms, /team/ws). Filled by its issue.
namespace StandInServer;

public static class TeamRoomEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
