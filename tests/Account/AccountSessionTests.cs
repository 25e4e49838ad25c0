/*
 * Exercises the account session end to end against one server process shared by every test in the
 * class. The flows covered are a browser sign-in confirmed by pairing code, the profile and
 * entitlement checks that follow, the hosts that may receive the relay token, sign-out, an
 * unreachable service, and password and e-mail changes that need the current password. The
 * openBrowser callback plays the user by posting the confirmation form itself, so each sign-in
 * completes inside the test.
 */
using System.Net.Http;
using BridaLor.Services;
using BridaLor.Tests.Support;
using Xunit;

namespace BridaLor.Tests.Account;

public class AccountSessionTests : IClassFixture<StandInServerProcess>
{
    private readonly StandInServerProcess _server;

    public AccountSessionTests(StandInServerProcess server) => _server = server;

    /// <summary>
    /// Relative resolution keeps the server's base path; the trailing slash matters, because
    /// without it a later relative Uri would replace the last segment instead of appending to it.
    /// </summary>
    private Uri AccountAddress => new(_server.BaseAddress, "account/");

    /// <summary>
    /// Plays the user in the browser: signs in and confirms the pairing code the app showed.
    /// </summary>
    private static void ConfirmInBrowser(Uri page, string email, string pairingCode, string password = "")
    {
        using var http = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["pairingCode"] = pairingCode, ["email"] = email, ["password"] = password });
        // Blocking on Result is needed because openBrowser is a synchronous callback;
        // EnsureSuccessStatusCode turns a refused confirmation into an exception raised inside the
        // sign-in.
        http.PostAsync(new Uri(page, "api/login/confirm"), form).Result.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task SignInWithPairingCodeGivesProfileWithoutEntitlements()
    {
        // The test relies on the code callback running before openBrowser, so the null-forgiving
        // read inside the browser callback sees the pairing code the session produced.
        string? code = null;
        var opened = new List<Uri>();
        var session = new AccountSession(AccountAddress, openBrowser: page =>
        {
            opened.Add(page);
            ConfirmInBrowser(page, "driver@example.com", code!);
        }, teamServer: new Uri("https://teamserver.example"));

        await session.LoginWithShopifyAsync(c => code = c, CancellationToken.None);

        // The pairing code must appear in the query of the single page opened; it is unescaped
        // first because it may be percent-encoded there.
        Assert.Contains(code!, Uri.UnescapeDataString(Assert.Single(opened).Query));
        Assert.Equal("driver@example.com", session.Profile!.Email);
        Assert.False(session.HasAccess("broadcast"));
        Assert.False(await session.CheckAccessAsync("broadcast"));
        Assert.False(session.HasAccess("pitwall"));
        Assert.False(session.HasAccess("teams"));
        // The token goes to the account service's own host and the team room server only.
        Assert.NotNull(session.RelayToken(new Uri(AccountAddress, "teams/")));
        Assert.NotNull(session.RelayToken(new Uri("https://teamserver.example/")));
        // Any other host gets no token, even one reached over HTTPS.
        Assert.Null(session.RelayToken(new Uri("https://relay.example/api/rooms")));

        await session.LogoutAsync(false);
        Assert.Null(session.Profile);
        // After logout the token is withheld even for the account host that received one before.
        Assert.Null(session.RelayToken(AccountAddress));
    }

    [Fact]
    public async Task UnreachableServiceGivesNoAccess()
    {
        // Binding port 0 lets the OS pick a free port, and stopping the listener at once leaves a
        // port nothing listens on, so the session's requests are refused.
        using var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var session = new AccountSession(new Uri($"http://127.0.0.1:{port}/account/"));
        // A refused connection must give false rather than throw.
        Assert.False(await session.CheckAccessAsync("pitwall"));
    }

    [Fact]
    public async Task PasswordAndEmailChangeAreAcceptedWithTheCurrentPasswordOnly()
    {
        string? code = null;
        var session = new AccountSession(AccountAddress, openBrowser: page => ConfirmInBrowser(page, "legacy@example.com", code!, "altes-Passwort-1"));
        await session.LoginWithShopifyAsync(c => code = c, CancellationToken.None);

        // A wrong current password is refused, and the server's message becomes the exception
        // text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.RequestAsync("password", new { currentPassword = "falsch", newPassword = "neues-Passwort-1" }, true));
        Assert.Equal("Das aktuelle Passwort stimmt nicht.", refused.Message);
        await session.RequestAsync("password", new { currentPassword = "altes-Passwort-1", newPassword = "neues-Passwort-1" }, true);
        await session.CredentialsChangedAsync();
        Assert.StartsWith("Zugangsdaten geändert", session.Status);

        // The e-mail change has to use the new password, which shows that the password change took
        // effect.
        var changed = await session.RequestAsync("email", new { email = "neu@example.com", currentPassword = "neues-Passwort-1" }, true);
        Assert.Equal("E-Mail-Adresse geändert: neu@example.com", changed.GetProperty("message").GetString());
        // The profile shows the new address only after an explicit refresh.
        await session.RefreshAsync();
        Assert.Equal("neu@example.com", session.Profile!.Email);
    }
}
