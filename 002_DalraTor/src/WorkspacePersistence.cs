/*
 * Saves an object as JSON by writing a temporary file and swapping it in, keeping the previous
 * version as path.bak. Loading tries the main file first, then the backup.
 */
using System.IO;
using System.Text.Json;

namespace DalraTor;

public static class WorkspacePersistence
{
    public static void Save<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part and is rejected.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Ein Speicherordner ist erforderlich.", nameof(path));
        }

        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory so the swap stays on one volume; the
        // random name avoids clashes with concurrent saves.
        var temporaryPath = Path.Combine(
            directory,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var backupPath = path + ".bak";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough))
            {
                output.Write(bytes);
                // Flushing to disk before the swap keeps a partly written file from replacing good
                // data.
                output.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                // Swaps the new file in and moves the previous contents to the backup in one call.
                File.Replace(temporaryPath, path, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, path);
                // On a first save, the backup is copied from the new file so that TryLoad has a
                // fallback from the start.
                File.Copy(path, backupPath, overwrite: true);
            }
        }
        finally
        {
            // Removes the temporary file when a step failed before it was moved.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public static bool TryLoad<T>(string path, Func<T, bool> validator, out T value)
    {
        // The backup is used only when the main file is missing, unreadable, invalid JSON, null or
        // rejected by the validator; exception types other than the three caught propagate.
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                var loaded = JsonSerializer.Deserialize<T>(File.ReadAllBytes(candidate));
                if (loaded is not null && validator(loaded))
                {
                    value = loaded;
                    return true;
                }
            }
            catch (JsonException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        value = default!;
        return false;
    }
}
