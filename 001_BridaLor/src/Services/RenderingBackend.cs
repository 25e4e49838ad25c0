using System.Windows.Media;

namespace BridaLor.Services;

/// <summary>
/// How WPF renders on this machine: "Cpu" when it has no hardware acceleration (render tier 0),
/// otherwise "Gpu".
/// </summary>
public static class RenderingBackend
{
    public static string ActiveMode => RenderCapability.Tier >> 16 == 0 ? "Cpu" : "Gpu";
}
