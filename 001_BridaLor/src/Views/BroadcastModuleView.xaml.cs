/*
 * Keeps the broadcast workspace locked until the account's "broadcast" access is confirmed, then
 * builds one workspace, wires a window capture and logo/flag providers into it, and swaps the
 * locked panel for the workspace panel. Section navigation either forwards to the workspace or
 * shows a race-control view that is built lazily and cross-wired with the workspace's events.
 * Locking tears down the race view and then the workspace. Concurrent lock calls share one task.
 * The flags _checking, _shuttingDown and _failedClosed gate every unlock attempt, and once the
 * module has failed closed the unlock controls stay disabled.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalraTor;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision;

namespace BridaLor.Views;

/// <summary>Authenticated container that hosts the complete production broadcast workspace.</summary>
public partial class BroadcastModuleView : UserControl
{
    /// <summary>
    /// Static cache keyed by asset path and shared by every instance; it holds the trimmed, frozen
    /// image, and failed loads are not stored, so they are retried on the next call.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> BroadcastLogos = [];
    private BroadcastWorkspace? _workspace;
    private readonly TelemetryManager _telemetry;
    private PitwallModuleView? _raceOverview;
    private readonly string _raceLayoutPath;

    /// <summary>
    /// Loads the logo from a pack URI, converts it to Bgra32, finds the bounding box of pixels
    /// whose alpha exceeds 16 and crops to it, so transparent margins do not shrink the visible
    /// logo; it returns null for a missing asset or any load failure.
    /// </summary>
    private static ImageSource? BroadcastCarLogo(string? model)
    {
        var asset = VisionDriverFormatting.CarLogoAsset(model);
        if (string.IsNullOrEmpty(asset)) return null;
        if (BroadcastLogos.TryGetValue(asset, out var cached)) return cached;
        try
        {
            var source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,," + asset));
            source.Freeze();
            var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var width = bgra.PixelWidth;
            var height = bgra.PixelHeight;
            // Bgra32 uses four bytes per pixel, so the stride is width*4 and alpha sits at offset
            // 3.
            var pixels = new byte[width * height * 4];
            bgra.CopyPixels(pixels, width * 4, 0);
            var minX = width;
            var minY = height;
            var maxX = -1;
            var maxY = -1;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Example: in a 10-pixel-wide image, pixel (x=3, y=2) has its alpha at
                    // ((2*10)+3)*4+3 = 95; a value of 16 or less counts as transparent.
                    if (pixels[((y * width) + x) * 4 + 3] <= 16) continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            ImageSource optimized = source;
            // If every pixel is transparent, minX stays at width and maxX at -1, so this fails and
            // the uncropped source is cached instead.
            if (maxX >= minX && maxY >= minY)
            {
                var cropped = new System.Windows.Media.Imaging.CroppedBitmap(
                    source, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
                cropped.Freeze();
                optimized = cropped;
            }
            BroadcastLogos[asset] = optimized;
            return optimized;
        }
        catch { return null; }
    }

    /// <summary>Creates one complete workspace session when the operator unlocks the module.</summary>
    internal Func<BroadcastWorkspace> WorkspaceFactory { get; set; } = () => new BroadcastWorkspace();
    public bool IsUnlocked => _workspace != null;
    public string CurrentSection { get; private set; } = "Broadcast";

    public void NavigateSection(string section)
    {
        // Only these three sections are accepted; while the module is locked the choice is just
        // stored and is applied by ShowSection on the next unlock.
        if (section is not ("Broadcast" or "RaceControl" or "Team")) throw new ArgumentOutOfRangeException(nameof(section));
        CurrentSection = section;
        if (_workspace != null) ShowSection();
    }

    private void ShowSection()
    {
        // Race control is not passed to the workspace; it is shown in its own host, and the studio
        // viewport is collapsed.
        var raceControl = CurrentSection == "RaceControl";
        if (!raceControl) _workspace?.NavigateSection(CurrentSection);
        StudioViewport.Visibility = raceControl ? Visibility.Collapsed : Visibility.Visible;
        RaceControlHost.Visibility = raceControl ? Visibility.Visible : Visibility.Collapsed;
        // Built once per unlocked session; LockCoreAsync resets it to null, so the next unlock
        // builds a new view bound to the new workspace.
        if (raceControl && _raceOverview == null)
        {
            // Captured in a local so that the lambdas below keep this workspace, not a later value
            // of the field.
            var workspace = _workspace ?? throw new InvalidOperationException("Broadcast workspace is not initialized.");
            _raceOverview = new PitwallModuleView(
                _telemetry,
                _raceLayoutPath,
                embedded: true,
                operationsViewFactory: () => workspace.CreateRaceOperationsView(
                    () => AccountSession.Current.HasAccess("broadcast")));
            // Events are wired both ways: focus and "return live" go from the race view to the
            // workspace, and driver selection goes from the workspace back to the race view.
            _raceOverview.RaceOverviewFocusChanged += workspace.SetRaceOverviewFocus;
            _raceOverview.RaceReturnLive = workspace.ReturnRaceOverviewLiveAsync;
            workspace.OperationsDriverSelected += _raceOverview.SelectOperationsDriver;
            _raceOverview.NavigateSection("Overview");
            RaceControlHost.Content = _raceOverview;
        }
    }

    private bool _checking;
    private bool _shuttingDown;
    private bool _failedClosed;
    private Task? _lockTask;

    /// <summary>
    /// Only "en" yields English; every other language gets the German text.
    /// </summary>
    private static string L(string de, string en) => LocalizationService.CurrentLanguage == "en" ? en : de;

    public BroadcastModuleView() : this(new TelemetryManager(), null) { }

    /// <summary>
    /// The one TelemetryManager of the app, and the race layout file whose folder also holds the
    /// window-capture crop; without a path the first unlock fails closed.
    /// </summary>
    public BroadcastModuleView(TelemetryManager telemetry, string? raceLayoutPath)
    {
        InitializeComponent();
        _telemetry = telemetry;
        // The null-forgiving operator leaves a missing path unchecked; the Path.Combine in
        // UnlockAsync then throws, and its catch fails the module closed.
        _raceLayoutPath = raceLayoutPath!;
        DescriptionText.Text = L("Broadcast und Rennleitung sind mit der ReKo-/Broadcast-Freigabe deines Kontos verfügbar.",
            "Broadcast and race control are available with the ReKo / Broadcast access of your account.");
        PasswordLabel.Text = L("Ein Modulpasswort wird nicht mehr benötigt: Enter oder Freischalten prüft dein Konto.",
            "A module password is no longer needed: Enter or Unlock checks your account.");
        PreviewHint.Text = L("Ohne Freigabe bleibt das Modul gesperrt. Die Freigabe verwaltest du unter Mein Account.",
            "Without access the module stays locked. Manage access under My Account.");
        UnlockButton.Content = L("Freischalten", "Unlock");
    }

    /// <summary>
    /// This button only opens the account page; the access check runs in StartUnlock_Click and on
    /// Enter.
    /// </summary>
    private void Unlock_Click(object sender, RoutedEventArgs e) => AccountSession.Current.OpenAccount?.Invoke();

    private async void StartUnlock_Click(object sender, RoutedEventArgs e) => await UnlockAsync();

    private void WorkspaceViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The monitor workspace keeps a fixed minimum design surface
        // and scrolls on smaller screens only.
        WorkspaceHost.Width = Math.Max(1180, e.NewSize.Width - 18);
        WorkspaceHost.Height = Math.Max(720, e.NewSize.Height - 18);
    }

    private async void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await UnlockAsync();
    }

    /// <summary>Asynchronously verifies the current account and starts one workspace.</summary>
    internal async Task UnlockAsync()
    {
        // Ignores re-entry during a running check, during teardown, while a workspace exists, or
        // after a permanent failure.
        if (_checking || _shuttingDown || _workspace != null || _failedClosed) return;
        _checking = true;
        UnlockButton.IsEnabled = false;
        AccessPassword.IsEnabled = false;
        // Never retain the module password once the account bypasses this legacy gate.
        AccessPassword.Clear();
        try
        {
            var allowed = await AccountSession.Current.CheckAccessAsync("broadcast");
            // The await can outlive the control; if it was locked, failed or unloaded meanwhile,
            // no workspace is created.
            if (_shuttingDown || _failedClosed || !IsLoaded) return;
            if (!allowed)
            {
                ErrorText.Text = L("Anmeldung oder ReKo-/Broadcast-Freigabe fehlt. Bitte Mein Account öffnen.", "Sign-in or ReKo / Broadcast access is missing. Open My Account.");
                return;
            }
            _workspace = WorkspaceFactory();
            // These static presentation hooks are set again on every unlock.
            BroadcastPresentation.CountryFlagProvider = VisionDriverFormatting.CountryFlagAsset;
            BroadcastPresentation.CarLogoProvider = BroadcastCarLogo;
            // The window-capture crop is persisted beside the race layout and
            // every captured frame is forwarded to the Broadcast workspace.
            var windowCapture = new WindowLiveView(
                Path.Combine(Path.GetDirectoryName(_raceLayoutPath)!, "broadcast-live-crop.json"),
                _workspace.BroadcastPreviewImage);
            windowCapture.FrameChanged += _workspace.ReceiveWindowCaptureFrame;
            windowCapture.CropEditingChanged += _workspace.SetBroadcastCropEditing;
            // The workspace receives the capture together with its Dispose callback.
            _workspace.UseWindowCapture(windowCapture, windowCapture.Dispose);
            _workspace.UseExternalNavigation();
            // Applies the section chosen while locked before the workspace is shown.
            ShowSection();
            WorkspaceHost.Content = _workspace;
            LockedPanel.Visibility = Visibility.Collapsed;
            WorkspacePanel.Visibility = Visibility.Visible;
            ErrorText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure during setup, including the factory or the capture, locks the module
            // permanently.
            await FailClosedAsync(ex);
        }
        finally
        {
            _checking = false;
            // Controls are re-enabled only when neither teardown nor a permanent failure is in
            // effect.
            UnlockButton.IsEnabled = !_shuttingDown && !_failedClosed;
            AccessPassword.IsEnabled = !_shuttingDown && !_failedClosed;
        }
    }

    /// <summary>Stops the workspace and locks the module; concurrent calls share one running lock.</summary>
    internal Task LockAsync()
    {
        // A running lock is returned to later callers; a completed one is replaced by a new run.
        var currentLock = _lockTask;
        if (currentLock is { IsCompleted: false }) return _lockTask!;
        _lockTask = LockCoreAsync();
        return _lockTask;
    }

    private async Task LockCoreAsync()
    {
        // Set first so that UnlockAsync refuses to start while teardown is in progress.
        _shuttingDown = true;
        WorkspacePanel.IsEnabled = false;
        try
        {
            // The race view is shut down and removed before the workspace it is wired to.
            _raceOverview?.Shutdown();
            _raceOverview = null;
            RaceControlHost.Content = null;
            if (_workspace != null) await _workspace.ShutdownAsync();
        }
        catch (Exception ex) { DebugLogger.Log("Broadcast shutdown failed: " + ex); _failedClosed = true; }
        finally
        {
            // Runs even when shutdown throws, so the module always ends in the locked layout.
            _workspace = null;
            WorkspaceHost.Content = null;
            AccessPassword.Clear();
            WorkspacePanel.Visibility = Visibility.Collapsed;
            LockedPanel.Visibility = Visibility.Visible;
            WorkspacePanel.IsEnabled = true;
            _shuttingDown = false;
            if (_failedClosed) ErrorText.Text = L("Das Modul wurde sicherheitshalber gesperrt. Bitte Control neu starten.", "The module was locked for safety. Please restart Control.");
            // A failed shutdown or an application close leaves both controls disabled.
            UnlockButton.IsEnabled = !_failedClosed;
            AccessPassword.IsEnabled = !_failedClosed;
        }
    }

    /// <summary>Locks the module permanently for application shutdown.</summary>
    public Task ShutdownAsync()
    {
        // This is the global application-close path, not an ordinary module switch.
        // Marking the module as failed closed keeps the unlock controls disabled
        // after the workspace has stopped.
        _failedClosed = true;
        return LockAsync();
    }

    /// <summary>Saves the running workspace at once; null while the module is locked.</summary>
    internal string? TryEmergencySave() => _workspace?.TryEmergencySave();

    public async Task FailClosedAsync(Exception exception)
    {
        _failedClosed = true;
        // The save runs before LockAsync because locking sets _workspace to null.
        var backup = _workspace?.TryEmergencySave() ?? "Workspace not started.";
        DebugLogger.Log("Broadcast module locked after unexpected error: " + exception + "\n" + backup);
        await LockAsync();
    }
}
