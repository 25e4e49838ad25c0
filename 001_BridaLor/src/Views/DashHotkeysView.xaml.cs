/*
 * Lets the user bind each dashboard hotkey action to a captured keyboard key or controller button,
 * clear bindings and toggle output auto-start, with all values stored through the shared engine.
 * Assign and Clear buttons carry the action name in their Tag, which is parsed into the enum. A
 * capture suspends the engine's hotkeys, awaits one input, then resumes them. A newer click
 * cancels the older capture, and unloading cancels any pending capture and resumes hotkeys.
 * RefreshBindings redraws every label from the engine after each change.
 */
using System.Windows;
using System.Windows.Controls;
using BridaLor.Dash;
using BridaLor.Models;

namespace BridaLor.Views;

public partial class DashHotkeysView : UserControl
{
    private readonly DashEngine _engine;
    private CancellationTokenSource? _capture;
    private Button? _captureButton;
    /// <summary>
    /// Holds the original caption of each assign button, stored on the first click, so a repeat
    /// click during a capture does not record the "PRESS KEY" prompt as the caption.
    /// </summary>
    private readonly Dictionary<Button, string> _labels = new();
    /// <summary>
    /// Set while RefreshBindings writes the checkbox, so AutoStartCheckBox_Changed ignores that
    /// programmatic change instead of writing it back to the engine.
    /// </summary>
    private bool _updating;

    public DashHotkeysView( DashEngine engine )
    {
        _engine = engine;
        InitializeComponent();
        Unloaded += DashHotkeysView_Unloaded;
        RefreshBindings();
    }

    private void RefreshBindings()
    {
        _updating = true;
        PreviousPageBindingText.Text = Display( DashHotkeyAction.PreviousPage );
        NextPageBindingText.Text     = Display( DashHotkeyAction.NextPage );
        PreviousDashboardBindingText.Text = Display( DashHotkeyAction.PreviousDashboard );
        NextDashboardBindingText.Text     = Display( DashHotkeyAction.NextDashboard );
        ToggleOutputBindingText.Text      = Display( DashHotkeyAction.ToggleOutput );
        OpenStudioBindingText.Text        = Display( DashHotkeyAction.OpenStudio );
        AutoStartCheckBox.IsChecked       = _engine.Settings.AutoStartOutput;
        _updating = false;
    }

    private string Display( DashHotkeyAction action )
    {
        InputBinding binding = _engine.GetBinding( action );
        return binding.IsAssigned ? binding.DisplayName : "Not assigned";
    }

    private async void AssignHotkey_Click( object sender, RoutedEventArgs e )
    {
        if ( sender is not Button button || button.Tag is not string tag ||
             !Enum.TryParse( tag, out DashHotkeyAction action ) )
            return;

        // Ends an earlier capture that is still waiting, so only the newest click keeps listening.
        _capture?.Cancel();
        // The source cancels itself after 15 seconds, which bounds how long hotkeys stay suspended
        // when nothing is pressed.
        CancellationTokenSource capture = new CancellationTokenSource( TimeSpan.FromSeconds( 15 ) );
        _capture = capture;
        _captureButton = button;
        if ( !_labels.TryGetValue( button, out string? original ) )
            _labels[button] = original = button.Content?.ToString() ?? "ASSIGN";
        button.Content = "PRESS KEY / BUTTON…";
        CaptureStatusText.Text = "Press a keyboard key or controller button now.";
        _engine.SuspendHotkeys();

        try
        {
            InputBinding? binding = await _engine.CaptureBindingAsync( _capture.Token );
            if ( binding is not null )
            {
                _engine.SetBinding( action, binding );
                CaptureStatusText.Text = "Hotkey assigned.";
            }
            else CaptureStatusText.Text = "No input detected.";
        }
        catch ( OperationCanceledException )
        {
            CaptureStatusText.Text = "Assignment cancelled.";
        }
        finally
        {
            // Runs on success, no input and cancellation alike; the latest capture resumes hotkeys,
            // so they never stay suspended after a capture.
            bool current = ReferenceEquals( _capture, capture );
            // Only the newest capture resumes hotkeys; a superseded one leaves them suspended for
            // the capture that replaced it.
            if ( current ) _engine.ResumeHotkeys();
            // A superseded capture restores its button's caption only when the newer capture is on
            // another button, because on the same button the caption must keep showing the prompt
            // for the live capture.
            if ( current || !ReferenceEquals( _captureButton, button ) ) button.Content = original;
            RefreshBindings();
        }
    }

    private void ClearHotkey_Click( object sender, RoutedEventArgs e )
    {
        if ( sender is not Button button || button.Tag is not string tag ||
             !Enum.TryParse( tag, out DashHotkeyAction action ) )
            return;

        _engine.ClearBinding( action );
        CaptureStatusText.Text = "Hotkey cleared.";
        RefreshBindings();
    }

    private void AutoStartCheckBox_Changed( object sender, RoutedEventArgs e )
    {
        if ( _updating ) return;
        _engine.SetAutoStart( AutoStartCheckBox.IsChecked == true );
    }

    private void DashHotkeysView_Unloaded( object sender, RoutedEventArgs e )
    {
        _capture?.Cancel();
        // Runs even when no capture is pending, so leaving the view mid-capture cannot leave
        // hotkeys switched off.
        _engine.ResumeHotkeys();
    }
}
