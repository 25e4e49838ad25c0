/*
 * Landing page of the team section. It raises events for in-app navigation instead of changing
 * content itself, so the host must subscribe to them. It also opens social links in the default
 * browser and keeps the hero banner's height tied to its width.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BridaLor.Views;

public partial class TeamHomeView : UserControl
{
    public event Action? NavigateToDriversRequested;
    public event Action? NavigateToPodcastRequested;

    public TeamHomeView()
    {
        InitializeComponent();
    }

    private void TeamHero_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The height is 36% of the width, kept between 370 and 560. A 1200-wide hero gets 432,
        // while a 900-wide one would get 324 and is raised to 370.
        TeamHero.Height = Math.Clamp(e.NewSize.Width * 0.36, 370, 560);
    }

    private void ShowDriversButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToDriversRequested?.Invoke();
    }

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://discord.gg/example-team");
    }

    private void InstagramButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://www.instagram.com/example_team/");
    }

    private void PodcastButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToPodcastRequested?.Invoke();
    }

    private static void OpenExternalUrl(string url)
    {
        // UseShellExecute lets the shell open the address with its registered handler. Any failure
        // to start is swallowed, so a click never throws.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private void TeamLoginButton_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(Services.LocalizationService.Get("TeamLoginComingSoon"), "Team calnevo");
}
