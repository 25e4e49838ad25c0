/*
 * A WPF account page that shows the shared session's profile and forwards login, logout, password
 * and email actions to it. On load it subscribes to the session's change notifications and
 * refreshes, and Paint then turns the profile into panel visibility and texts. Each action runs
 * through Run, which drops a second action while one is pending, disables the control and shows
 * failures in StatusText. A browser login keeps a cancellation source that the cancel button can
 * trip, and the password boxes are cleared after use and on unload.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calnevo.Localization;
using BridaLor.Services;

namespace BridaLor.Views;

public partial class AccountView : UserControl
{
    private readonly AccountSession _account = AccountSession.Current;
    private bool _busy;
    /// <summary>
    /// Non-null only while a browser login is pending, so CancelLogin_Click does nothing at other
    /// times.
    /// </summary>
    private CancellationTokenSource? _browserLogin;

    public AccountView()
    {
        InitializeComponent();
        // The handler is attached on each Loaded and removed on Unloaded, so reloading the view
        // does not stack duplicate handlers.
        Loaded += async (_, _) => { _account.Changed += Changed; await Run(async () => { await _account.RefreshAsync(); Paint(); }); };
        Unloaded += (_, _) => { _account.Changed -= Changed; CurrentPassword.Clear(); NewPassword.Clear(); RepeatPassword.Clear(); EmailPassword.Clear(); };
    }

    /// <summary>
    /// BeginInvoke queues Paint on the UI thread, whichever thread raises the event.
    /// </summary>
    private void Changed() => Dispatcher.BeginInvoke(Paint);

    private async void ShopifyLogin_Click(object s,RoutedEventArgs e)
    {
        _browserLogin = new();
        // The local copy lets the button handler cancel this login's own source, even after the
        // field is reset.
        var cancel = _browserLogin;
        RoutedEventHandler onCancel = (_,_)=>cancel.Cancel();
        CancelLoginButton.Click += onCancel;
        await Run(async ()=>await _account.LoginWithShopifyAsync(code=>PairingCodeText.Text="Prüfcode: "+code+" · Bestätige denselben Code im Browser.",cancel.Token));
        // Detaching the handler keeps a later login from cancelling this finished source.
        CancelLoginButton.Click -= onCancel;
        _browserLogin = null;
    }
    private void CancelLogin_Click(object s,RoutedEventArgs e)=> _browserLogin?.Cancel();
    private void ShopAccount_Click(object s,RoutedEventArgs e)=> Process.Start(new ProcessStartInfo("https://shopify.com/SHOP_ID/account"){UseShellExecute=true});

    /// <summary>
    /// A null profile counts as not linked, so a logged-out user sees the login panel and the
    /// legacy credentials panel.
    /// </summary>
    private void Paint()
    {
        var p = _account.Profile;
        LoginPanel.Visibility = p is null ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = _account.Status;
        ShopifyAccountPanel.Visibility = p?.ShopifyLinked == true ? Visibility.Visible : Visibility.Collapsed;
        LegacyCredentialsPanel.Visibility = p?.ShopifyLinked == true ? Visibility.Collapsed : Visibility.Visible;
        if (p is null) return;
        AccountEmail.Text = p.Email;
        // Team management shows as unlocked when either TeamPlanner or Administrator is set.
        PermissionsText.Text = $"Pitwall: {(p.Pitwall ? "Freigeschaltet" : "Nicht freigeschaltet")}     ·     ReKo / Broadcast: {(p.Broadcast ? "Freigeschaltet" : "Nicht freigeschaltet")}     ·     Teamverwaltung: {(p.TeamPlanner || p.Administrator ? "Freigeschaltet" : "Nicht freigeschaltet")}";
        MfaText.Text = p.TwoFactorEnabled ? "Zwei-Faktor-Anmeldung ist aktiviert." : "Zwei-Faktor-Anmeldung kannst du im Browser einrichten.";
        AdminButton.Visibility = p.Administrator ? Visibility.Visible : Visibility.Collapsed;
    }
    private async Task Run(Func<Task> action)
    {
        // A click while busy returns at once, so a double-click starts only one request.
        if (_busy) return; _busy = true; IsEnabled = false;
        // Network failures and cancellations get a generic retry message, and any other exception
        // shows its own message, including the validation text from ChangePassword.
        try { await action(); }
        catch(Exception ex) { StatusText.Text = ex is System.Net.Http.HttpRequestException or TaskCanceledException ? "Kontodienst momentan nicht erreichbar. Bitte erneut versuchen." : ex.Message; }
        finally { IsEnabled = true; _busy = false; }
    }
    private async void Refresh_Click(object s, RoutedEventArgs e) => await Run(async () => { await _account.RefreshAsync(); Paint(); });
    private async void Logout_Click(object s, RoutedEventArgs e) => await Run(async () => { await _account.LogoutAsync(false); Paint(); });
    private async void LogoutAll_Click(object s, RoutedEventArgs e)
    {
        // Any answer except Yes aborts before the session is touched.
        if (MessageBox.Show(ModuleLanguage.Text("Alle Anmeldungen auf allen Geräten beenden?"), ModuleLanguage.Text("Abmelden"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await Run(async () => { await _account.LogoutAsync(true); Paint(); });
    }
    private async void ChangePassword_Click(object s, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // Throwing inside Run routes the text to StatusText; for example, an 11-character
            // password or a mismatched repeat is rejected before any request is sent.
            if (NewPassword.Password.Length < 12 || NewPassword.Password != RepeatPassword.Password)
                throw new InvalidOperationException("Mindestens 12 Zeichen verwenden und das neue Passwort identisch wiederholen.");
            // The finally block clears all three password boxes whether the request succeeds or
            // fails.
            try
            {
                await _account.RequestAsync("password", new { currentPassword = CurrentPassword.Password, newPassword = NewPassword.Password }, true);
                await _account.CredentialsChangedAsync();
                Paint();
            }
            finally { CurrentPassword.Clear(); NewPassword.Clear(); RepeatPassword.Clear(); }
        });
    }
    private async void ChangeEmail_Click(object s, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            try
            {
                var r = await _account.RequestAsync("email", new { email = NewEmail.Text.Trim(), currentPassword = EmailPassword.Password }, true);
                // The server's message is shown as status; if the property is missing, the thrown
                // exception's text appears there instead.
                StatusText.Text = r.GetProperty("message").GetString();
            }
            finally { EmailPassword.Clear(); }
        });
    }
    /// <summary>
    /// An empty suffix opens the account root in the default browser.
    /// </summary>
    private static void Open(string suffix = "") => Process.Start(new ProcessStartInfo("https://pitwall.example/account/" + suffix) { UseShellExecute = true });
    private void Portal_Click(object s, RoutedEventArgs e) => Open();
    private void Admin_Click(object s, RoutedEventArgs e) => Open("admin");
}
