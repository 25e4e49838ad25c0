// Stand-in for the account service under /account/ (sign-in with a pairing code confirmed in the
// browser, profile, logout, password and e-mail change, planned team rooms). Accounts live in
// memory. It answers unpaid: an account holds no entitlement (pitwall, broadcast, teams) unless a
// test's own call to test/grants sets it.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace StandInServer;

/// <summary>
/// Keeps accounts, pending sign-ins, bearer tokens and planned rooms in static concurrent
/// dictionaries that last as long as the process, with e-mail keys compared ignoring case. A
/// sign-in runs in a fixed order. First, login/start stores a pending login for ten minutes. Next,
/// the browser form confirms it by pairing code and creates the account on its first e-mail with
/// the password given. Then login/poll trades the confirmed device code for a token in Tokens.
/// Every other endpoint finds its account through that Bearer token. An account made with an empty
/// password takes any password at confirm, and its profile reports shopifyLinked as true.
/// </summary>
public static class AccountEndpoints
{
    sealed class Account
    {
        public string Email = "";
        public string Password = "";
        public bool TwoFactorEnabled;
        public readonly HashSet<string> Entitlements = [];
    }

    sealed class PendingLogin
    {
        public string PairingCode = "";
        public DateTime ExpiresUtc;
        public Account? Confirmed;
    }

    sealed record LoginPoll(string DeviceCode);
    sealed record Logout(bool All);
    sealed record PasswordChange(string CurrentPassword, string NewPassword);
    sealed record EmailChange(string Email, string CurrentPassword);
    sealed record Grant(string Email, string Entitlement);
    sealed record PlannedRoom(string TeamId, string RaceId, string EntryId, bool Replace);

    static readonly ConcurrentDictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, PendingLogin> Logins = new();
    static readonly ConcurrentDictionary<string, Account> Tokens = new();
    static readonly ConcurrentDictionary<string, (string Code, string Password, string OwnerKey)> PlannedRooms = new();

    public static void Map(WebApplication app)
    {
        var account = app.MapGroup("/account");

        account.MapPost("/api/login/start", () =>
        {
            var deviceCode = NewToken();
            var pairingCode = $"{RandomNumberGenerator.GetInt32(1000, 10000)}-{RandomNumberGenerator.GetInt32(1000, 10000)}";
            Logins[deviceCode] = new PendingLogin { PairingCode = pairingCode, ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
            return Results.Json(new { deviceCode, pairingCode, verificationPath = "login?code=" + Uri.EscapeDataString(pairingCode) });
        });

        // The browser page: the user signs in with an e-mail (and, without a shop login, a
        // password) and confirms the pairing code the app shows.
        account.MapGet("/login", (string? code) => Results.Content(
            "<!DOCTYPE html><html><body><h1>Anmeldung bestätigen</h1>" +
            "<form method=\"post\" action=\"api/login/confirm\">" +
            $"<p>Prüfcode <input name=\"pairingCode\" value=\"{System.Net.WebUtility.HtmlEncode(code)}\"></p>" +
            "<p>E-Mail <input name=\"email\" type=\"email\"></p><p>Passwort <input name=\"password\" type=\"password\"></p>" +
            "<button>Bestätigen</button></form></body></html>", "text/html"));

        account.MapPost("/api/login/confirm", (HttpRequest request) =>
        {
            var form = request.Form;
            var login = Logins.Values.FirstOrDefault(l => l.PairingCode == form["pairingCode"].ToString() && l.ExpiresUtc > DateTime.UtcNow);
            var email = form["email"].ToString().Trim();
            if (login is null || email.Length == 0) return Error(400, "Prüfcode oder E-Mail ungültig.");
            var user = Accounts.GetOrAdd(email, e => new Account { Email = e, Password = form["password"].ToString() });
            if (user.Password.Length > 0 && user.Password != form["password"].ToString()) return Error(403, "Passwort falsch.");
            login.Confirmed = user;
            return Results.Content("<!DOCTYPE html><html><body>Bestätigt. Du kannst zur App zurückkehren.</body></html>", "text/html");
        }).DisableAntiforgery();

        account.MapPost("/api/login/poll", (LoginPoll poll) =>
        {
            if (!Logins.TryGetValue(poll.DeviceCode, out var login) || login.ExpiresUtc <= DateTime.UtcNow)
                return Error(404, "Der Prüfcode ist abgelaufen. Bitte erneut anmelden.");
            if (login.Confirmed is null) return Results.Json(new { status = "pending" });
            Logins.TryRemove(poll.DeviceCode, out _);
            var token = NewToken();
            Tokens[token] = login.Confirmed;
            return Results.Json(new { token });
        });

        account.MapGet("/api/profile", (HttpRequest request) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Nicht angemeldet.");
            // Unpaid: the shop reports no purchase, so an entitlement is on only where a test set it.
            return Results.Json(new
            {
                email = user.Email,
                shopifyLinked = user.Password.Length == 0,
                pitwall = user.Entitlements.Contains("pitwall"),
                broadcast = user.Entitlements.Contains("broadcast"),
                teamPlanner = user.Entitlements.Contains("teams"),
                administrator = false,
                twoFactorEnabled = user.TwoFactorEnabled
            });
        });

        account.MapPost("/api/logout", (HttpRequest request, Logout logout) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Nicht angemeldet.");
            foreach (var pair in Tokens.Where(t => logout.All ? t.Value == user : t.Key == BearerOf(request)).ToArray())
                Tokens.TryRemove(pair.Key, out _);
            return Results.Json(new { message = "Abgemeldet." });
        });

        account.MapPost("/password", (HttpRequest request, PasswordChange change) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Nicht angemeldet.");
            if (user.Password != change.CurrentPassword) return Error(403, "Das aktuelle Passwort stimmt nicht.");
            if (change.NewPassword.Length < 12) return Error(400, "Das neue Passwort braucht mindestens 12 Zeichen.");
            user.Password = change.NewPassword;
            // Every other session of this account ends.
            foreach (var pair in Tokens.Where(t => t.Value == user && t.Key != BearerOf(request)).ToArray())
                Tokens.TryRemove(pair.Key, out _);
            return Results.Json(new { message = "Passwort geändert." });
        });

        // For tests only: grants one entitlement to a signed-up account.
        account.MapPost("/test/grants", (Grant grant) =>
        {
            if (!Accounts.TryGetValue(grant.Email, out var user)) return Error(404, "Unbekanntes Konto.");
            lock (user.Entitlements) user.Entitlements.Add(grant.Entitlement);
            return Results.NoContent();
        });

        // The team room of a planned race entry: the entry keeps its room until a replace asks
        // for a new one.
        account.MapPost("/api/teams/rooms", (HttpRequest request, PlannedRoom planned) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Nicht angemeldet.");
            if (!user.Entitlements.Contains("teams")) return Error(403, "Für die Teamverwaltung fehlt die Freigabe.");
            var key = $"{planned.TeamId}:{planned.RaceId}:{planned.EntryId}";
            var room = planned.Replace
                ? PlannedRooms[key] = TeamRoomEndpoints.CreateRoom()
                : PlannedRooms.GetOrAdd(key, _ => TeamRoomEndpoints.CreateRoom());
            return Results.Json(new { roomCode = room.Code, accessKey = room.Password, ownerKey = room.OwnerKey });
        });

        account.MapPost("/email", (HttpRequest request, EmailChange change) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Nicht angemeldet.");
            if (user.Password != change.CurrentPassword) return Error(403, "Das aktuelle Passwort stimmt nicht.");
            var email = change.Email.Trim();
            if (!email.Contains('@') || !Accounts.TryAdd(email, user)) return Error(400, "Diese E-Mail-Adresse ist ungültig oder vergeben.");
            Accounts.TryRemove(user.Email, out _);
            user.Email = email;
            return Results.Json(new { message = "E-Mail-Adresse geändert: " + email });
        });
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    static string? BearerOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    static Account? Caller(HttpRequest request) => BearerOf(request) is { } token && Tokens.TryGetValue(token, out var user) ? user : null;

    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
}
