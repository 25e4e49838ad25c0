/*
 * Holds three global hotkey bindings for the overlays, loads them from a JSON file next to the
 * settings file and saves them after each change. Presses come from GlobalInputService. A matching
 * press either dismisses the fuel warning or posts an edit-mode switch or a show/hide toggle to
 * the UI thread for VisionEngine.
 */
using System.IO;
using System.Text.Json;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;

namespace BridaLor.Vision;

/// <summary>
/// The Vision hotkeys: one binding shows or hides the overlays, one switches edit mode, one
/// dismisses the fuel warning. The bindings are kept in vision-hotkeys.json beside the settings.
/// </summary>
public sealed class VisionHotkeyService : IDisposable
{
    /// <summary>
    /// Indented so the saved file is readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly GlobalInputService _input;
    private readonly VisionEngine _engine;
    private readonly InputBindingService _capture;
    /// <summary>
    /// Lives in the same folder as SettingsService.DefaultPath.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetDirectoryName(SettingsService.DefaultPath)!, "vision-hotkeys.json");
    private Bindings _bindings;

    public VisionHotkeyService(GlobalInputService input, VisionEngine engine)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        // Listens to the same input source, so a new binding can be recorded by waiting for the
        // next press.
        _capture = new InputBindingService(input);
        // A missing file, a file holding only null, and unreadable or invalid JSON all give empty
        // bindings; other exceptions propagate.
        try { _bindings = File.Exists(_path) ? JsonSerializer.Deserialize<Bindings>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { _bindings = new(); }
        _input.InputPressed += Input_Pressed;
    }

    public void SuspendInput() => _input.Suspend();
    public void ResumeInput() => _input.Resume();
    public Task<InputBinding?> CaptureBindingAsync(CancellationToken cancellationToken) => _capture.WaitForButtonPressAsync(cancellationToken);

    public InputBinding GetBinding() => _bindings.Toggle;
    public void SetBinding(InputBinding binding) => Save(() => _bindings.Toggle = binding);
    public void ClearBinding() => Save(() => _bindings.Toggle = new());
    public InputBinding GetEditModeBinding() => _bindings.EditMode;
    public void SetEditModeBinding(InputBinding binding) => Save(() => _bindings.EditMode = binding);
    public void ClearEditModeBinding() => Save(() => _bindings.EditMode = new());
    public InputBinding GetFuelWarningDismissBinding() => _bindings.FuelWarningDismiss;
    public void SetFuelWarningDismissBinding(InputBinding binding) => Save(() => _bindings.FuelWarningDismiss = binding);
    public void ClearFuelWarningDismissBinding() => Save(() => _bindings.FuelWarningDismiss = new());

    public void Dispose()
    {
        _input.InputPressed -= Input_Pressed;
        _capture.Dispose();
    }

    /// <summary>Runs on the input thread; the overlays are switched on the UI thread.</summary>
    private void Input_Pressed(InputBinding input)
    {
        // Presses are ignored while input is suspended.
        if (_input.IsSuspended) return;
        // Bindings are checked in this order and at most one acts per press: dismiss, then edit
        // mode, then toggle. A binding shared by two actions therefore triggers only the first.
        if (_bindings.FuelWarningDismiss.Matches(input)) _engine.DismissFuelWarning();
        else if (_bindings.EditMode.Matches(input)) System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _engine.SetEditMode(!_engine.IsEditMode));
        else if (_bindings.Toggle.Matches(input)) System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { if (_engine.AreAnyOverlaysVisible) _engine.StopAllOverlays(); else _engine.StartEnabledOverlays(); });
    }

    private void Save(Action change)
    {
        // The change takes effect in memory first, so it works for this run even if writing fails;
        // only IOException is caught.
        change();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_bindings, JsonOptions));
        }
        catch (IOException ex)
        {
            DebugLogger.Log($"[Vision] Hotkeys not saved: {ex.Message}");
        }
    }

    private sealed class Bindings
    {
        /// <summary>
        /// These default to empty bindings, so properties missing from the JSON stay empty rather
        /// than null.
        /// </summary>
        public InputBinding Toggle { get; set; } = new();
        public InputBinding EditMode { get; set; } = new();
        public InputBinding FuelWarningDismiss { get; set; } = new();
    }
}
