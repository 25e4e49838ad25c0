/*
 * Saves and reloads room resume data as JSON encrypted with Windows DPAPI for the current user,
 * using a fixed entropy value shared by Save and TryLoad. Save validates the data, writes it to a
 * temporary file in the target folder and then moves it over the target, so a failed write leaves
 * the existing file in place. TryLoad returns false instead of throwing when the data is missing,
 * undecryptable, malformed, invalid or older than 72 hours.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalraTor;

/// <summary>Geräteverschlüsselte Raum-Zugangsdaten der letzten zum Öffnen bestätigten Überwachungsverbindung.</summary>
public sealed class RoomResumeInfo
{
    public int FormatVersion { get; set; } = 1;
    public string ServerUrl { get; set; } = "";
    public string RoomCode { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public string OwnerToken { get; set; } = "";
    public string ParticipantToken { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "Beobachter";
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
}

public static class RoomResumeStore
{
    /// <summary>
    /// Changing these bytes makes every previously saved file fail to decrypt, which TryLoad
    /// reports as false.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Calnevo.BroadcastStudio.RoomResume.v1");

    public static void Save(string path, RoomResumeInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!IsValid(info)) throw new ArgumentException("Die Raum-Wiederaufnahmedaten sind unvollständig.", nameof(info));
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Ein Speicherordner ist erforderlich.", nameof(path));
        Directory.CreateDirectory(directory);
        // The stamp is set before serializing, so it travels inside the encrypted payload for
        // TryLoad's age check. This also changes the caller's object.
        info.SavedAtUtc = DateTime.UtcNow;
        var plain = JsonSerializer.SerializeToUtf8Bytes(info);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The leading dot and random GUID keep concurrent saves from sharing a name. CreateNew
        // fails rather than overwrite an existing file.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var output = new FileStream(
                       temporary,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 16 * 1024,
                       FileOptions.WriteThrough))
            {
                output.Write(encrypted);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes leftovers
            // from a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        // Wipes the serialized plaintext bytes from memory once the encrypted copy is in place.
        CryptographicOperations.ZeroMemory(plain);
    }

    public static bool TryLoad(string path, out RoomResumeInfo? info)
    {
        info = null;
        try
        {
            if (!File.Exists(path)) return false;
            var encrypted = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try { info = JsonSerializer.Deserialize<RoomResumeInfo>(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            // For example, data saved 73 hours ago is discarded even if it decrypts and validates.
            if (info is null || !IsValid(info) || DateTime.UtcNow - info.SavedAtUtc > TimeSpan.FromHours(72))
            {
                info = null;
                return false;
            }
            return true;
        }
        catch (CryptographicException) { return false; }
        catch (JsonException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The tokens are not checked here, so empty owner and participant tokens pass. The server URL
    /// must be absolute and use http or https.
    /// </summary>
    private static bool IsValid(RoomResumeInfo info) =>
        info.FormatVersion == 1 &&
        Uri.TryCreate(info.ServerUrl, UriKind.Absolute, out var server) &&
        server.Scheme is "http" or "https" &&
        info.RoomCode.Length is >= 3 and <= 20 &&
        info.AccessCode.Length is >= 6 and <= 64 &&
        info.Name.Length is >= 1 and <= 40 &&
        info.Role.Length is >= 1 and <= 30;
}
