// Stand-in for the update manifest and firmware package server. Filled by its issue.
namespace StandInServer;

public static class UpdateEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
