/*
 * Hosts the web-based team management page in an embedded WebView2 and bridges it to native
 * navigation. On load it checks "teams" access, then creates the browser with its own data folder
 * and turns off dev tools, context menus and the status bar. It adds a bearer token to team
 * requests on the account service and keeps navigation inside teams/. Web messages become room or
 * demo openings through NavigationService. Losing access, reported by AccountSession's Changed
 * event, swaps the browser for a locked panel. The _gone flag, set on Unloaded, stops later await
 * continuations from touching the view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BridaLor.Services;
using WpfBrushes = System.Windows.Media.Brushes;
using DrawingColor = System.Drawing.Color;

namespace BridaLor.Views;

public sealed class TeamPlannerView : System.Windows.Controls.UserControl
{
    private readonly NavigationService _navigation;
    private readonly System.Windows.Controls.Grid _root = new();
    private readonly System.Windows.Controls.TextBlock _status = new()
    {
        Text = "Teamverwaltung wird geladen …",
        Margin = new System.Windows.Thickness(24),
        Foreground = WpfBrushes.White,
        TextWrapping = System.Windows.TextWrapping.Wrap
    };
    /// <summary>
    /// Null until Load creates it, and null again after Unloaded, Locked or a failed load disposes
    /// it.
    /// </summary>
    private WebView2? _web;
    /// <summary>
    /// _gone is set on Unloaded and never reset, so once it is set, Load, Locked and Message all
    /// stop early. _opening blocks a second room request while one is still being opened.
    /// </summary>
    private bool _gone, _opening;

    public TeamPlannerView(NavigationService navigation)
    {
        _navigation = navigation;
        Content = _root;
        _root.Children.Add(_status);
        // Load subscribes to Changed, and Unloaded removes that subscription and disposes the
        // browser.
        Loaded += Load;
        Unloaded += (_, _) => { _gone = true; AccountSession.Current.Changed -= Changed; _web?.Dispose(); _web = null; };
    }

    private async void Load(object sender, System.Windows.RoutedEventArgs e)
    {
        AccountSession.Current.Changed += Changed;
        try
        {
            // Without access the locked panel replaces the loading text and no browser is created.
            if (!await AccountSession.Current.CheckAccessAsync("teams")) { Locked(); return; }
            if (_gone) return;
            // The account service's address from the settings: its host, port and scheme are the
            // only ones the view trusts.
            var account = AccountSession.Current.BaseAddress;
            // The three-argument FromArgb sets red, green and blue at full opacity, so this dark
            // colour shows before the page paints.
            _web = new WebView2 { DefaultBackgroundColor = DrawingColor.FromArgb(17, 18, 20) };
            _root.Children.Add(_web);
            // A fixed folder under local application data keeps this browser's cookies and cache
            // in their own user data folder, and they persist across runs.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BridaLor", "TeamPlannerWeb"));
            if (_gone) return;
            await _web.EnsureCoreWebView2Async(env);
            if (_gone) return;
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The filter only makes WebResourceRequested fire for URLs that start with the account
            // address. The handler below parses each URL again and compares scheme, host and port
            // exactly.
            core.AddWebResourceRequestedFilter(account.AbsoluteUri + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var u) ||
                    u.Host != account.Host || u.Port != account.Port || u.Scheme != account.Scheme)
                    return;
                // A token is added only for paths under teams/, paths starting with api/teams, and
                // exactly api/csrf, each relative to the account path, and only while access
                // holds. With base path "/", a request to "/api/teams/5" gets the header and
                // "/api/profile" does not.
                if ((u.AbsolutePath.StartsWith(account.AbsolutePath + "teams/", StringComparison.Ordinal) ||
                     u.AbsolutePath.StartsWith(account.AbsolutePath + "api/teams", StringComparison.Ordinal) ||
                     u.AbsolutePath == account.AbsolutePath + "api/csrf") && AccountSession.Current.HasAccess("teams"))
                {
                    // RelayToken receives the request URI. When it returns null, the request goes
                    // out without an Authorization header.
                    var token = AccountSession.Current.RelayToken(u);
                    if (token != null)
                        args.Request.Headers.SetHeader("Authorization", "Bearer " + token);
                }
            };
            // Only pages under the account service's teams/ on its scheme, host and port may load; other
            // account pages are cancelled and handed to OpenAccount, and everything else is just
            // cancelled.
            core.NavigationStarting += (_, args) =>
            {
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme == account.Scheme &&
                    uri.Host == account.Host && uri.Port == account.Port &&
                    uri.AbsolutePath.StartsWith(account.AbsolutePath + "teams/", StringComparison.Ordinal))
                    return;
                args.Cancel = true;
                if (args.Uri.StartsWith(account.AbsoluteUri, StringComparison.Ordinal))
                    AccountSession.Current.OpenAccount?.Invoke();
            };
            // New windows never open inside the app. An https link without user info goes to the
            // default browser, and every other request is dropped.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
                    uri.UserInfo == "")
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            // Every permission the page asks for is denied.
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += Message;
            // Relative resolution keeps the base path only when it ends in a slash. The prefix
            // checks above join account.AbsolutePath with "teams/" directly, so the base address
            // is expected to end in "/".
            core.Navigate(new Uri(account, "teams/?desktop=1").AbsoluteUri);
        }
        catch (Exception exception)
        {
            // The browser is disposed and the error replaces the loading text, unless the view has
            // already been unloaded.
            if (!_gone)
            {
                _web?.Dispose(); _web = null; _root.Children.Clear();
                _status.Text = "Teamansicht konnte nicht geöffnet werden: " + exception.Message;
                _root.Children.Add(_status);
            }
        }
    }

    private void Changed()
    {
        // BeginInvoke queues the check on this view's dispatcher, so Locked touches the visual
        // tree on the UI thread whichever thread raised Changed. Only loss of access is acted on;
        // regaining access does not reload the page.
        Dispatcher.BeginInvoke(() =>
        {
            if (!AccountSession.Current.HasAccess("teams")) Locked();
        });
    }

    /// <summary>
    /// Clears whatever the root shows and builds a heading, an explanation and a button that calls
    /// OpenAccount when it is set. It can run more than once and rebuilds the panel each time.
    /// </summary>
    private void Locked()
    {
        if (_gone) return;
        _web?.Dispose(); _web = null; _root.Children.Clear();
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(30) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "TEAMVERWALTUNG", FontSize = 24, Foreground = WpfBrushes.White
        });
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Bitte anmelden und die Testfreigabe von Calnevo abwarten. Die Demo benötigt dieselbe Freigabe.",
            Margin = new System.Windows.Thickness(0, 15, 0, 15),
            Foreground = WpfBrushes.LightGray,
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        var account = new System.Windows.Controls.Button
        {
            Content = "Mein Account",
            Padding = new System.Windows.Thickness(14, 8, 14, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        account.Click += (_, _) => AccountSession.Current.OpenAccount?.Invoke();
        stack.Children.Add(account);
        _root.Children.Add(stack);
    }

    private async void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A message is accepted only from pages under teams/ of the current base address, while
        // access holds and no room is opening.
        if (_opening || _gone || !e.Source.StartsWith(new Uri(AccountSession.Current.BaseAddress, "teams/").AbsoluteUri, StringComparison.Ordinal)
            || !AccountSession.Current.HasAccess("teams"))
            return;
        try
        {
            // Invalid JSON or a missing property throws here. The outer catch turns that into a
            // warning box.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            var kind = root.GetProperty("kind").GetString();
            if (kind == "pitwallDemo")
            {
                await _navigation.OpenPlannedDemo();
                return;
            }
            if (kind != "teamRoom") return;
            var team = root.GetProperty("teamId").GetString();
            var race = root.GetProperty("raceId").GetString();
            var entry = root.GetProperty("entryId").GetString();
            // Each id must be exactly 32 hex digits. A message that fails any of these checks is
            // ignored without notice.
            if (!Valid(team) || !Valid(race) || !Valid(entry)) return;
            _opening = true;
            try
            {
                // The first attempt passes false. On any exception the user is asked, and Yes
                // retries with true, which the prompt says replaces the existing room link. A
                // failed retry reaches the outer catch.
                await _navigation.OpenPlannedRoom(team!, race!, entry!, false);
            }
            catch (Exception first)
            {
                var answer = System.Windows.MessageBox.Show(first.Message +
                    "\n\nWenn der vorige Raum geschlossen ist: neuen Rennraum erstellen? Bestehende Raumverknüpfung wird ersetzt.",
                    "Rennraum", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (answer == System.Windows.MessageBoxResult.Yes)
                    await _navigation.OpenPlannedRoom(team!, race!, entry!, true);
            }
        }
        catch (Exception exception)
        {
            if (!_gone) System.Windows.MessageBox.Show(exception.Message, "Teamverwaltung",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally { _opening = false; }
    }

    /// <summary>
    /// Accepts exactly 32 characters, each 0-9, a-f or A-F. Null, 31 or 33 characters, or any dash
    /// fails.
    /// </summary>
    private static bool Valid(string? s) => s is { Length: 32 } && s.All(Uri.IsHexDigit);
}
