/*
 * Podcast page whose two buttons open the show's Spotify and YouTube pages in the system's default
 * handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BridaLor.Views;

public partial class TeamPodcastView : UserControl
{
    private const string SpotifyUrl = "https://open.spotify.com/show/EXAMPLE_SHOW_ID";
    private const string YouTubeUrl = "https://www.youtube.com/@ExampleRacingTeam";

    public TeamPodcastView()
    {
        InitializeComponent();
    }

    private void SpotifyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(SpotifyUrl);
    }

    private void YouTubeButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(YouTubeUrl);
    }

    private static void OpenExternalUrl(string url)
    {
        // UseShellExecute passes the address to the shell, which opens it with its registered
        // handler, usually the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
