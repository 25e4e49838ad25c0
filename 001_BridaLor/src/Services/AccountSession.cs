using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BridaLor.Settings;

namespace BridaLor.Services;

/// <summary>
/// The one account session every gate asks. Signs in through the browser with a pairing code,
/// keeps the bearer token (DPAPI-protected in %LocalAppData%\BridaLor\account.token) and the
/// profile with its entitlements, which only the account service grants.
/// </summary>
public sealed class AccountSession
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static AccountSession Current { get; } = new(
        new Uri(new SettingsService().Load().AccountServiceAddress),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaLor", "account.token"),
        teamServer: new Uri(new SettingsService().Load().TeamServerAddress));

    private readonly Uri _baseAddress;
    private readonly Uri? _teamServer;
    private readonly string? _tokenFile;
    private readonly Action<Uri> _openBrowser;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private string? _token;

    /// <param name="baseAddress">The account service, e.g. https://pitwall.example/account/.</param>
    /// <param name="tokenFile">Where the token is kept between runs; null keeps it in memory only.</param>
    /// <param name="openBrowser">Opens the sign-in page; the system browser by default.</param>
    /// <param name="teamServer">The team room server (TeamServerAddress), which also gets the token.</param>
    public AccountSession(Uri baseAddress, string? tokenFile = null, Action<Uri>? openBrowser = null, Uri? teamServer = null)
    {
        _teamServer = teamServer;
        _baseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        _tokenFile = tokenFile;
        _openBrowser = openBrowser ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        _token = ReadToken();
        Status = _token is null ? "Nicht angemeldet." : "Anmeldung wird geprüft …";
    }

    /// <summary>
    /// May be raised off the UI thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Null while signed out.
    /// </summary>
    public AccountProfile? Profile { get; private set; }

    public string Status { get; private set; }

    /// <summary>
    /// The account service's address, ending in a slash.
    /// </summary>
    public Uri BaseAddress => _baseAddress;

    public Action? OpenAccount { get; set; }

    public bool HasAccess(string module)
    {
        var p = Profile;
        return p is not null && module switch
        {
            "pitwall" => p.Pitwall,
            "broadcast" => p.Broadcast,
            "teams" => p.TeamPlanner || p.Administrator,
            _ => false
        };
    }

    /// <summary>
    /// Asks the service again; an unreachable service gives no access.
    /// </summary>
    public async Task<bool> CheckAccessAsync(string module)
    {
        try { await RefreshAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            DebugLogger.Log($"Account check for {module} failed: {ex.Message}");
            return false;
        }
        return HasAccess(module);
    }

    /// <summary>
    /// The bearer token, only for the account service's own host and the team room server's.
    /// </summary>
    public string? RelayToken(Uri uri) =>
        uri.IsAbsoluteUri && (SameHost(uri, _baseAddress) || _teamServer is not null && SameHost(uri, _teamServer)) ? _token : null;

    private static bool SameHost(Uri uri, Uri host) =>
        uri.Scheme == host.Scheme && uri.Port == host.Port && string.Equals(uri.Host, host.Host, StringComparison.OrdinalIgnoreCase);

    public async Task RefreshAsync()
    {
        if (_token is null) { SetProfile(null, "Nicht angemeldet."); return; }
        using var request = Request(HttpMethod.Get, "api/profile", null, true);
        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            SaveToken(null);
            SetProfile(null, "Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
            return;
        }
        await EnsureSuccess(response);
        var profile = await response.Content.ReadFromJsonAsync<AccountProfile>(JsonOptions);
        SetProfile(profile, profile is null ? "Nicht angemeldet." : "Angemeldet als " + profile.Email);
    }

    /// <summary>
    /// Starts a sign-in, hands the pairing code to <paramref name="code"/>, opens the browser and
    /// waits until the browser confirms the same code, the code expires or the caller cancels.
    /// </summary>
    public async Task LoginWithShopifyAsync(Action<string> code, CancellationToken cancellationToken)
    {
        var start = await RequestAsync("api/login/start", new { }, false);
        var deviceCode = start.GetProperty("deviceCode").GetString();
        code(start.GetProperty("pairingCode").GetString()!);
        SetProfile(null, "Warte auf die Bestätigung im Browser …");
        _openBrowser(new Uri(_baseAddress, start.GetProperty("verificationPath").GetString()));
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            var poll = await RequestAsync("api/login/poll", new { deviceCode }, false);
            if (poll.TryGetProperty("token", out var token) && token.GetString() is { Length: > 0 } value)
            {
                SaveToken(value);
                break;
            }
        }
        await RefreshAsync();
    }

    public async Task LogoutAsync(bool all)
    {
        try
        {
            if (_token is not null) await RequestAsync("api/logout", new { all }, true);
        }
        finally
        {
            SaveToken(null);
            SetProfile(null, all ? "Auf allen Geräten abgemeldet." : "Abgemeldet.");
        }
    }

    /// <summary>
    /// Sends <paramref name="body"/> as JSON to the service path, with the bearer token when
    /// <paramref name="authorized"/>; a refusal throws with the service's message.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string path, object body, bool authorized)
    {
        using var request = Request(HttpMethod.Post, path, body, authorized);
        using var response = await _http.SendAsync(request);
        await EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions);
    }

    /// <summary>
    /// After a password change the service ends the other sessions; this one reloads its profile.
    /// </summary>
    public async Task CredentialsChangedAsync()
    {
        await RefreshAsync();
        if (Profile is not null) SetProfile(Profile, "Zugangsdaten geändert. Andere Geräte wurden abgemeldet.");
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body, bool authorized)
    {
        if (authorized && _token is null) throw new InvalidOperationException("Bitte zuerst anmelden.");
        var request = new HttpRequestMessage(method, new Uri(_baseAddress, path));
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        if (authorized) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return request;
    }

    private static async Task EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try { message = (await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions)).GetProperty("message").GetString(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or NotSupportedException) { }
        if ((int)response.StatusCode >= 500) throw new HttpRequestException(message ?? response.ReasonPhrase, null, response.StatusCode);
        throw new InvalidOperationException(message ?? $"Der Kontodienst lehnte die Anfrage ab ({(int)response.StatusCode}).");
    }

    private void SetProfile(AccountProfile? profile, string status)
    {
        Profile = profile;
        Status = status;
        Changed?.Invoke();
    }

    private string? ReadToken()
    {
        try
        {
            if (_tokenFile is null || !File.Exists(_tokenFile)) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_tokenFile), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            DebugLogger.Log("Account token could not be read: " + ex.Message);
            return null;
        }
    }

    private void SaveToken(string? token)
    {
        _token = token;
        if (_tokenFile is null) return;
        try
        {
            if (token is null) { File.Delete(_tokenFile); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenFile)!);
            File.WriteAllBytes(_tokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            DebugLogger.Log("Account token could not be saved: " + ex.Message);
        }
    }
}

/// <summary>
/// The signed-in account and its entitlements as the account service reports them.
/// </summary>
public sealed class AccountProfile
{
    public string Email { get; set; } = "";
    public bool ShopifyLinked { get; set; }
    public bool Pitwall { get; set; }
    public bool Broadcast { get; set; }
    public bool TeamPlanner { get; set; }
    public bool Administrator { get; set; }
    public bool TwoFactorEnabled { get; set; }
}
