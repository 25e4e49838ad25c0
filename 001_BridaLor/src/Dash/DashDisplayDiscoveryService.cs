/*
 * Builds the list of output targets a dash can render to, starting with an 800×480 preview entry.
 * Each USB panel path reported by DashVoCoreDevice then adds a target whose layout and label
 * depend on its screen code. Each Windows screen follows, flagged as a panel when its name or
 * adapter description contains a panel keyword. If no USB paths were found but the registry's USB
 * device tree lists a matching device, a placeholder target reports the missing driver.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WinForms = System.Windows.Forms;

namespace BridaLor.Dash;

public sealed class DashDisplayDiscoveryService
{
    public IReadOnlyList<DashOutputTarget> Discover()
    {
        List<DashOutputTarget> targets =
        [
            new("preview", "Preview window", 800, 480, false)
        ];

        IReadOnlyList<string> vocoreDevicePaths = DashVoCoreDevice.EnumerateDevicePaths();
        for (int index = 0; index < vocoreDevicePaths.Count; index++)
        {
            string devicePath = vocoreDevicePaths[index];
            // The id is the first 16 hex characters of the SHA-256 of the path, so the same path
            // yields the same id on every call.
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(devicePath)))[..16];
            // The return value is ignored, so whatever screenCode the out parameter holds is used.
            DashVoCoreDevice.TryGetScreenCode(devicePath, out uint screenCode);
            // Codes 7, 8 and 10 select the mirrored layout. Every other code, including a failed
            // lookup's value, gets the widescreen layout.
            DashVoCoreLayout layout = screenCode is 7 or 8 or 10
                ? DashVoCoreLayout.BillboardMirror
                : DashVoCoreLayout.StandardWidescreen;
            // Only 7 and 0x304 get distinct model names. 8, 10 and any other code fall to the last
            // label.
            string model = screenCode == 7 ? "D680" : screenCode == 0x304 ? "D430" : "MPro";
            targets.Add(new DashOutputTarget(
                "vocore:" + id,
                $"VoCore {model} {index + 1} · USB · 800 × 480",
                800,
                480,
                true,
                devicePath,
                layout,
                screenCode));
        }

        HashSet<string> displayDescriptions = GetDisplayDescriptions();
        foreach (WinForms.Screen screen in WinForms.Screen.AllScreens)
        {
            // Stripping the prefix turns "\\.\DISPLAY1" into "DISPLAY1" for a case-insensitive
            // substring search. The first match wins, and no match gives an empty string, leaving
            // only the device name to test.
            string matchingDescription = displayDescriptions.FirstOrDefault(description => description.Contains(
                screen.DeviceName.Replace(@"\\.\", string.Empty),
                StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            bool isVoCore = IsVoCore(matchingDescription) || IsVoCore(screen.DeviceName);
            string label = isVoCore ? "VoCore MPro" : screen.Primary ? "Primary monitor" : "Monitor";
            targets.Add(new DashOutputTarget(
                "screen:" + screen.DeviceName,
                $"{label} · {screen.Bounds.Width} × {screen.Bounds.Height} · {screen.DeviceName}",
                screen.Bounds.Width,
                screen.Bounds.Height,
                isVoCore,
                screen.DeviceName));
        }

        // The placeholder appears only when enumeration found no USB paths.
        if (vocoreDevicePaths.Count == 0 && IsVoCoreUsbAttached())
            targets.Add(new DashOutputTarget(
                "vocore-driver",
                "VoCore MPro detected · WinUSB driver unavailable",
                800,
                480,
                true));

        return targets;
    }

    private static bool IsVoCore(string value)
        => value.Contains("vocore", StringComparison.OrdinalIgnoreCase) ||
           value.Contains("mpro", StringComparison.OrdinalIgnoreCase) ||
           value.Contains("v2screen", StringComparison.OrdinalIgnoreCase);

    private static bool IsVoCoreUsbAttached()
    {
        // Any registry exception counts as no device attached.
        try
        {
            using Microsoft.Win32.RegistryKey? usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb is null) return false;
            foreach (string vendor in usb.GetSubKeyNames())
            {
                using Microsoft.Win32.RegistryKey? vendorKey = usb.OpenSubKey(vendor);
                if (vendorKey is null) continue;
                foreach (string device in vendorKey.GetSubKeyNames())
                {
                    using Microsoft.Win32.RegistryKey? deviceKey = vendorKey.OpenSubKey(device);
                    // A missing device key or value becomes empty text, so only the vendor name is
                    // tested.
                    if (IsVoCore($"{vendor} {deviceKey?.GetValue("DeviceDesc")} {deviceKey?.GetValue("FriendlyName")}")) return true;
                }
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    private static HashSet<string> GetDisplayDescriptions()
    {
        HashSet<string> descriptions = new(StringComparer.OrdinalIgnoreCase);
        // cb must hold the struct size before the call.
        DISPLAY_DEVICE displayDevice = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // Enumeration stops at the first index for which the call returns false.
        for (uint index = 0; EnumDisplayDevices(null, index, ref displayDevice, 0); index++)
        {
            descriptions.Add($"{displayDevice.DeviceName} {displayDevice.DeviceString}");
            // Resets cb to the struct size before the next call.
            displayDevice.cb = Marshal.SizeOf<DISPLAY_DEVICE>();
        }

        return descriptions;
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }
}
