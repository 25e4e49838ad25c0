// Stand-in for the stream chat services. Filled by its issue.
namespace StandInServer;

public static class ChatEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
