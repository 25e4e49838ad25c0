/*
 * Tracks the app-update and firmware-update states and runs the app update. CheckForUpdatesAsync
 * must run first, because it fills LatestManifest and AvailableUpdate; DownloadAndInstallAsync
 * reads AvailableUpdate and returns at once without one. State changes go through SetState, which
 * raises StateChanged, and the download loop also raises that event as progress grows. Failures
 * are logged and become the Failed or InstallationBlocked state rather than escaping to callers.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using BridaLor.Models;

namespace BridaLor.Services;

public enum UpdateState
{
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    InstallationBlocked,
    LaunchingInstaller,
    Failed
}

public enum FirmwareUpdateState
{
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    Preparing,
    Failed
}

/// <summary>
/// The app update: reads manifest.json from the update server, compares its version with the
/// running one, downloads the installer, checks its SHA-256 and starts it. One instance for the app.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Web defaults match manifest properties case-insensitively with camelCase names, so "version"
    /// fills Version.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Uri _manifestAddress;

    public UpdateService(Uri serverAddress, string? currentVersion = null)
    {
        // The base address should end with '/': a base path ending in app/ gives
        // app/manifest.json, while one ending in app has that segment replaced by manifest.json.
        _manifestAddress = new Uri(serverAddress, "manifest.json");
        var informational = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
        // An explicit version wins. Otherwise build metadata after '+' is cut from the
        // informational version, so 1.4.2+abc123 becomes 1.4.2. Without either, 0.0.0 is used, so
        // any manifest version above that counts as newer.
        CurrentVersion = currentVersion ?? informational?.Split('+')[0] ?? "0.0.0";
    }

    public event Action? StateChanged;

    public UpdateState State { get; private set; }

    public string CurrentVersion { get; }

    /// <summary>
    /// The last manifest read, newer or not.
    /// </summary>
    public UpdateManifest? LatestManifest { get; private set; }

    /// <summary>
    /// The last manifest read, only while it is newer than the running version.
    /// </summary>
    public UpdateManifest? AvailableUpdate { get; private set; }

    public double DownloadProgressPercent { get; private set; }

    public async Task CheckForUpdatesAsync()
    {
        SetState(UpdateState.Checking);
        try
        {
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(_manifestAddress, JsonOptions)
                ?? throw new InvalidDataException("Empty update manifest.");
            // A missing property keeps the initialiser, but an explicit null in the JSON overrides
            // it. This restores an empty list so readers need no null check.
            manifest.PatchNotes ??= Array.Empty<UpdatePatchNote>();
            LatestManifest = manifest;
            // Compares parsed versions, not strings, so 1.10.0 beats 1.9.0. An unreadable manifest
            // version parses to 0.0 and can never count as newer.
            AvailableUpdate = ParseVersion(manifest.Version) > ParseVersion(CurrentVersion) ? manifest : null;
            SetState(AvailableUpdate is null ? UpdateState.UpToDate : UpdateState.UpdateAvailable);
        }
        catch (Exception ex)
        {
            DebugLogger.Log("Update check failed: " + ex.Message);
            // Clears any earlier offer so a failed check leaves nothing to install; LatestManifest
            // keeps its last value.
            AvailableUpdate = null;
            SetState(UpdateState.Failed);
        }
    }

    public async Task DownloadAndInstallAsync()
    {
        var update = AvailableUpdate;
        if (update is null) return;
        // Without a hash the download could not be verified, so both values are required before
        // anything is fetched.
        if (string.IsNullOrWhiteSpace(update.InstallerUrl) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            DebugLogger.Log($"Update {update.Version} has no installer or no SHA-256; not installed.");
            SetState(UpdateState.InstallationBlocked);
            return;
        }
        DownloadProgressPercent = 0;
        SetState(UpdateState.Downloading);
        // Resolved against the manifest address, so a relative InstallerUrl points next to
        // manifest.json and an absolute one is used as is.
        var installerAddress = new Uri(_manifestAddress, update.InstallerUrl);
        // The temp file is named after the installer's last path segment, and File.Create
        // overwrites a file left by an earlier run.
        var file = Path.Combine(Path.GetTempPath(), "BridaLor-" + Path.GetFileName(installerAddress.LocalPath));
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
            // progress can be reported chunk by chunk.
            using (var response = await _http.GetAsync(installerAddress, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(file);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // Progress is reported only when the server sends a length; for example, 40960
                    // of 163840 bytes gives 25. Without a length the value stays 0 until the hash
                    // check passes.
                    if (length > 0) { DownloadProgressPercent = received * 100.0 / length.Value; StateChanged?.Invoke(); }
                }
            }
            string hash;
            // The write stream was disposed when the response block ended, so the whole file is
            // hashed. ToHexString yields uppercase hex, which is why the comparison ignores case.
            await using (var stream = File.OpenRead(file)) hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            if (!hash.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched file is removed before the outer catch turns the exception into
                // Failed.
                File.Delete(file);
                throw new InvalidDataException($"Installer SHA-256 {hash} does not match the manifest.");
            }
            DownloadProgressPercent = 100;
            SetState(UpdateState.LaunchingInstaller);
            try
            {
                // Shell execution opens the file by its type rather than requiring it to be an
                // executable image.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                DebugLogger.Log("Installer was not started: " + ex.Message);
                SetState(UpdateState.InstallationBlocked);
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Log("Update download failed: " + ex.Message);
            SetState(UpdateState.Failed);
        }
    }

    /// <summary>
    /// Only the part before '-' or '+' counts; an unreadable version counts as 0.0.
    /// </summary>
    internal static Version ParseVersion(string? value) =>
        Version.TryParse((value ?? "").Split(['-', '+'], 2, StringSplitOptions.TrimEntries)[0], out var version) ? version : new Version();

    private void SetState(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke();
    }
}

/// <summary>
/// manifest.json on the update server. InstallerUrl may be relative to the manifest.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public DateTimeOffset? PublishedUtc { get; set; }
    /// <summary>
    /// A list missing from the JSON keeps this empty value; an explicit null is replaced after the
    /// manifest is read.
    /// </summary>
    public IReadOnlyList<UpdatePatchNote> PatchNotes { get; set; } = Array.Empty<UpdatePatchNote>();
    public string? InstallerUrl { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class UpdatePatchNote
{
    public string Version { get; set; } = "";
    public DateTimeOffset? PublishedUtc { get; set; }
    public IReadOnlyList<string> Changes { get; set; } = Array.Empty<string>();
}
