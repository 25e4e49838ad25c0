using System.Diagnostics;
using System.IO;

namespace BridaLor.Services;

/// <summary>The race-control (ReKo) guide: a PDF in the program's Documentation folder, opened with the system's PDF program.</summary>
public static class RekoGuide
{
    public const string FileName = "ReKo-Anleitung.pdf";

    public static ProcessStartInfo CreateOpenRequest()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Documentation", FileName);
        if (!File.Exists(path)) throw new FileNotFoundException("ReKo guide not found.", path);
        return new ProcessStartInfo(path) { UseShellExecute = true };
    }
}
