// Stand-in for the account service (sign-in with a pairing code, profile, entitlements; answers unpaid). Filled by its issue.
namespace StandInServer;

public static class AccountEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
