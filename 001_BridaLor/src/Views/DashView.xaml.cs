/*
 * Keeps the page in step with DashEngine: each button and selection calls the engine, and the page
 * is rebuilt by Refresh when the engine raises StateChanged or after a direct change. Refresh sets
 * lists and selections with _updating on, so the SelectionChanged handlers ignore those sets and
 * do not call back into the engine. The preview canvas is filled by FillPage on each refresh and
 * fed live values by the timer every 100 ms. Widget options are edited through editors generated
 * by reflection over DashWidgetDefinition.
 */
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BridaLor.Dash;

namespace BridaLor.Views;

/// <summary>
/// The Dash page: picks the output, the dashboard and its page, adds and removes widgets, edits the
/// selected widget's place, size and options, shows a preview fed with live values, and turns the
/// output on and off. Every edit is saved at once.
/// </summary>
public partial class DashView : UserControl
{
    private readonly DashEngine _engine;
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// True while Refresh rewrites lists and selections, which raise SelectionChanged.
    /// </summary>
    private bool _updating;

    public DashView( DashEngine engine )
    {
        _engine = engine;
        InitializeComponent();
        // The first kind is preselected so adding a widget works without a choice.
        KindCombo.ItemsSource = Enum.GetValues<DashWidgetKind>();
        KindCombo.SelectedIndex = 0;
        // This DispatcherTimer overload starts the timer at once; Loaded starts it again and
        // Unloaded stops it.
        _previewTimer = new DispatcherTimer( TimeSpan.FromMilliseconds( 100 ), DispatcherPriority.Background,
            ( _, _ ) => _engine.UpdateWidgets( PreviewCanvas ), Dispatcher );
        // The page is kept and shown again, so it subscribes on each load.
        Loaded += ( _, _ ) =>
        {
            _engine.StateChanged += Engine_StateChanged;
            _previewTimer.Start();
            Refresh();
        };
        Unloaded += ( _, _ ) =>
        {
            _engine.StateChanged -= Engine_StateChanged;
            _previewTimer.Stop();
        };
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the page's dispatcher, whichever thread raised the event.
    /// </summary>
    private void Engine_StateChanged() => Dispatcher.BeginInvoke( new Action( Refresh ) );

    private void Refresh()
    {
        _updating = true;
        // Replacing ItemsSource clears the list's selection, so it is put back by reference
        // afterwards; a widget no longer on the page stays unselected.
        object? selected = WidgetList.SelectedItem;
        OutputCombo.ItemsSource = _engine.OutputTargets;
        // No matching output leaves the combo empty and sizes the preview to 800 by 480.
        DashOutputTarget? target = _engine.OutputTargets.FirstOrDefault( x => x.Id == _engine.Settings.SelectedOutputId );
        OutputCombo.SelectedItem = target;
        DashboardCombo.ItemsSource = _engine.Settings.Dashboards.Select( x => x.Name ).ToArray();
        // A dashboard or page missing from its list gives index -1, which clears the selection.
        DashboardCombo.SelectedIndex = _engine.Settings.Dashboards.IndexOf( _engine.ActiveDashboard );
        PageCombo.ItemsSource = _engine.ActiveDashboard.Pages.Select( x => x.Name ).ToArray();
        PageCombo.SelectedIndex = _engine.ActiveDashboard.Pages.IndexOf( _engine.ActivePage );
        WidgetList.ItemsSource = _engine.ActivePage.Widgets.ToArray();
        WidgetList.SelectedItem = selected;
        OutputButton.Content = _engine.RunningOutputId is null ? "START OUTPUT" : "STOP OUTPUT";
        // If the running output is no longer listed, its raw id is shown after "Running on ".
        OutputStatusText.Text = _engine.RunningOutputId is { } running
            ? "Running on " + ( _engine.OutputTargets.FirstOrDefault( x => x.Id == running )?.Label ?? running )
            : _engine.LastOutputError;
        PreviewCanvas.Width = target?.Width ?? 800;
        PreviewCanvas.Height = target?.Height ?? 480;
        _engine.FillPage( PreviewCanvas );
        // Cleared before ShowProperties, whose editors get their values before any handler is
        // attached.
        _updating = false;
        ShowProperties( WidgetList.SelectedItem as DashWidgetDefinition );
    }

    private void OutputCombo_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        if ( _updating || OutputCombo.SelectedItem is not DashOutputTarget target ) return;
        _engine.SelectOutputForSettings( target.Id );
        Refresh();
    }

    /// <summary>
    /// Runs on the thread pool so the page does not block while outputs are searched.
    /// </summary>
    private async void RefreshOutputs_Click( object sender, RoutedEventArgs e ) => await Task.Run( _engine.RefreshOutputs );

    private void OutputButton_Click( object sender, RoutedEventArgs e ) => _engine.SetOutputEnabled( _engine.RunningOutputId is null );

    private void DashboardCombo_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        if ( !_updating && DashboardCombo.SelectedIndex >= 0 ) _engine.SelectDashboard( DashboardCombo.SelectedIndex );
    }

    private void PageCombo_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        if ( !_updating && PageCombo.SelectedIndex >= 0 ) _engine.SelectPage( PageCombo.SelectedIndex );
    }

    private void AddDashboard_Click( object sender, RoutedEventArgs e ) => _engine.AddDashboard();

    private void RemoveDashboard_Click( object sender, RoutedEventArgs e ) => _engine.RemoveActiveDashboard();

    private void AddPage_Click( object sender, RoutedEventArgs e ) => _engine.AddPage();

    private void RemovePage_Click( object sender, RoutedEventArgs e ) => _engine.RemoveActivePage();

    private void AddWidget_Click( object sender, RoutedEventArgs e )
    {
        if ( KindCombo.SelectedItem is not DashWidgetKind kind ) return;
        DashWidgetDefinition widget = _engine.AddWidget( kind );
        // Refresh restores the old selection, so the new widget is selected after it; that
        // selection change then shows its properties.
        Refresh();
        WidgetList.SelectedItem = widget;
    }

    private void RemoveWidget_Click( object sender, RoutedEventArgs e )
    {
        if ( WidgetList.SelectedItem is DashWidgetDefinition widget ) _engine.RemoveWidget( widget );
    }

    private void WidgetList_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        if ( !_updating ) ShowProperties( WidgetList.SelectedItem as DashWidgetDefinition );
    }

    private void PreviewCanvas_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
    {
        // A click on a widget in the preview selects it for editing.
        for ( DependencyObject? element = e.OriginalSource as DependencyObject; element is not null; element = VisualTreeHelper.GetParent( element ) )
        {
            if ( element is not DashWidgetControl control ) continue;
            WidgetList.SelectedItem = control.Definition;
            return;
        }
    }

    /// <summary>
    /// One editor a widget property: a check box for a switch, a list for a choice, a text box for
    /// a number, colour or text (taken when the box loses focus; a value that does not parse is put
    /// back).
    /// </summary>
    private void ShowProperties( DashWidgetDefinition? widget )
    {
        PropertyPanel.Children.Clear();
        if ( widget is null ) return;
        foreach ( PropertyInfo property in typeof( DashWidgetDefinition ).GetProperties() )
        {
            object? value = property.GetValue( widget );
            if ( property.PropertyType == typeof( bool ) )
            {
                CheckBox check = new() { Content = property.Name, IsChecked = (bool)value!, Margin = new Thickness( 0, 4, 0, 4 ) };
                check.Click += ( _, _ ) => Apply( widget, property, check.IsChecked == true );
                PropertyPanel.Children.Add( check );
                continue;
            }

            PropertyPanel.Children.Add( new TextBlock { Text = property.Name, FontSize = 10, Margin = new Thickness( 0, 4, 0, 0 ) } );
            if ( property.PropertyType.IsEnum )
            {
                // SelectedItem is set before the handler is attached, so showing the editor does
                // not write the value back.
                ComboBox combo = new() { ItemsSource = Enum.GetValues( property.PropertyType ), SelectedItem = value };
                combo.SelectionChanged += ( _, _ ) => Apply( widget, property, combo.SelectedItem );
                PropertyPanel.Children.Add( combo );
                continue;
            }

            // Invariant culture both ways, so a double shows and parses with a point, as in 1.5,
            // on any Windows locale. Text "abc" for a number, or 3000000000 for an int, fails and
            // is reset from the property.
            TextBox box = new() { Text = Convert.ToString( value, CultureInfo.InvariantCulture ) };
            box.LostFocus += ( _, _ ) =>
            {
                try
                {
                    Apply( widget, property, Convert.ChangeType( box.Text, property.PropertyType, CultureInfo.InvariantCulture ) );
                }
                catch ( Exception ex ) when ( ex is FormatException or OverflowException )
                {
                    box.Text = Convert.ToString( property.GetValue( widget ), CultureInfo.InvariantCulture );
                }
            };
            PropertyPanel.Children.Add( box );
        }
    }

    private void Apply( DashWidgetDefinition widget, PropertyInfo property, object? value )
    {
        // Every accepted edit is saved at once, one save per changed box or switch.
        property.SetValue( widget, value );
        _engine.SaveSettings();
        // The list is redrawn so its entries show the new title.
        if ( property.Name == nameof( DashWidgetDefinition.Title ) ) WidgetList.Items.Refresh();
    }
}
