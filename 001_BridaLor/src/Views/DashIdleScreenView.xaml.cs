/*
 * Previews the idle screen for the selected VoCore output and lets the user pick that output, edit
 * the idle settings in a dialog, or send them to the display. Refresh rebuilds the output list and
 * selection from engine state. RefreshPreview then renders the preview at the chosen output's
 * size. The view follows the engine's StateChanged events until it unloads.
 */
using System.Windows;
using System.Windows.Controls;
using BridaLor.Dash;

namespace BridaLor.Views;

public partial class DashIdleScreenView : UserControl
{
    private readonly DashEngine _engine;
    /// <summary>
    /// Set while Refresh fills the combo, so the resulting SelectionChanged does not write the
    /// selection back to the engine.
    /// </summary>
    private bool _updating;

    public DashIdleScreenView( DashEngine engine )
    {
        _engine = engine;
        InitializeComponent();
        _engine.StateChanged += Engine_StateChanged;
        // Unsubscribing on unload stops the engine from calling Refresh on a view that is no
        // longer shown.
        Unloaded += ( _, _ ) => _engine.StateChanged -= Engine_StateChanged;
        Refresh();
    }

    private void Refresh()
    {
        _updating = true;
        OutputCombo.ItemsSource = null;
        OutputCombo.ItemsSource = _engine.OutputTargets.Where( x => x.IsVoCore ).ToArray();
        // Prefers the saved output if it is a VoCore target; otherwise it takes the first VoCore
        // target, or null when there is none.
        OutputCombo.SelectedItem =
            _engine.OutputTargets.FirstOrDefault( x => x.Id == _engine.Settings.SelectedOutputId && x.IsVoCore ) ??
            _engine.OutputTargets.FirstOrDefault( x => x.IsVoCore );
        _updating = false;
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        DashOutputTarget? target = OutputCombo.SelectedItem as DashOutputTarget;
        // With no target the preview falls back to 800 by 480, so the label reads "IDLE PREVIEW ·
        // 800 × 480".
        double width = target?.Width ?? 800;
        double height = target?.Height ?? 480;
        IdlePreviewViewbox.Child = DashIdleVisualFactory.Build(
            _engine.GetSelectedIdleScreenSettings(), width, height );
        PreviewLabel.Text = $"IDLE PREVIEW · {width:0} × {height:0}";
    }

    private void OutputCombo_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        if ( _updating || OutputCombo.SelectedItem is not DashOutputTarget target ) return;
        _engine.SelectOutputForSettings( target.Id );
        RefreshPreview();
    }

    private void EditIdleScreen_Click( object sender, RoutedEventArgs e )
    {
        var dialog = new DashIdleScreenDialog( Window.GetWindow( this )!, _engine.GetSelectedIdleScreenSettings() );
        if ( dialog.ShowDialog() != true ) return;
        _engine.SetSelectedIdleScreenSettings( dialog.ResultSettings );
        RefreshPreview();
    }

    private void SendIdleScreen_Click( object sender, RoutedEventArgs e )
    {
        if ( _engine.ApplyIdleScreenToSelectedOutput() ) return;

        // The in-use message takes priority over any stored engine error; the generic text appears
        // only when the output is not in use and LastOutputError is blank.
        string reason = _engine.IsOutputInUse( _engine.Settings.SelectedOutputId )
            ? "Stop the dashboard on this display before sending the idle screen."
            : string.IsNullOrWhiteSpace( _engine.LastOutputError )
                ? "The idle screen could not be sent to this output."
                : _engine.LastOutputError;
        MessageBox.Show( reason, "Calnevo Dash", MessageBoxButton.OK, MessageBoxImage.Information );
    }

    private void Engine_StateChanged()
    {
        // Events raised from another thread are queued onto the view's dispatcher before Refresh
        // touches the controls.
        if ( !Dispatcher.CheckAccess() ) Dispatcher.BeginInvoke( new Action( Refresh ) );
    }
}
