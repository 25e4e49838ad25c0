/*
 * Code-behind for the dashboard: external link buttons open the URL in their Tag through the
 * shell, and internal link buttons map their Tag to a navigation page and pass it to the callback
 * supplied at construction.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BridaLor.Services;

namespace BridaLor.Views
{
    /// <summary>
    /// Interaktionslogik für DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl
    {
        private readonly Action<NavigationPage>? _navigateAction;

        public DashboardView(int connectedDeviceCount = 0, Action<NavigationPage>? navigateAction = null)
        {
            InitializeComponent();
            _navigateAction = navigateAction;
        }

        private void ExternalLinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only absolute URIs are launched; launch errors are ignored.
            if (sender is Button button && button.Tag is string url && Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { }
            }
        }

        private void InternalLinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // Tags other than "Vision" or "Hydro", including a missing Tag, map to null and
            // trigger no navigation.
            var targetPage = b.Tag?.ToString() switch
            {
                "Vision" => NavigationPage.Vision,
                "Hydro" => NavigationPage.Hydro,
                _ => (NavigationPage?)null
            };
            if (targetPage != null) _navigateAction?.Invoke(targetPage.Value);
        }
    }
}
