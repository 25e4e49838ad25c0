using System.Net.Http;
using System.Net.Http.Json;

namespace BridaLor.Pitwall;

/// <summary>Leave to see the room's operations information, until it expires.</summary>
public sealed record TeamRoomGrant(string Token, DateTime ExpiresUtc);

public static class TeamRoomClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private sealed record UnlockRequest(string Password);

    /// <summary>
    /// Asks the team server (PitwallTeamClient.ServerAddress, POST team/operations/unlock) for the
    /// operations leave with the operations password and the account's token; the grant, or null
    /// and the reason.
    /// </summary>
    public static async Task<(TeamRoomGrant? Grant, string Error)> UnlockOperationsInfoAsync(string password)
    {
        try
        {
            var server = PitwallTeamClient.ServerUri(PitwallTeamClient.ServerAddress);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "team/operations/unlock"))
            { Content = JsonContent.Create(new UnlockRequest(password)) };
            string? account = PitwallTeamClient.AccountTokenProvider?.Invoke(server);
            if (!string.IsNullOrEmpty(account)) request.Headers.Authorization = new("Bearer", account);
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return (null, TeamConnectionException.For((int)response.StatusCode, response.Headers.TryGetValues("X-Pitwall-Error", out var error) ? error.FirstOrDefault() : null).Message);
            var grant = await response.Content.ReadFromJsonAsync<TeamRoomGrant>();
            return grant is { Token.Length: > 0 } ? (grant, "") : (null, "Keine Freigabe erhalten.");
        }
        catch (HttpRequestException) { return (null, TeamConnectionException.For(0, null).Message); }
        catch (TaskCanceledException) { return (null, TeamConnectionException.For(408, null).Message); }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }
}
