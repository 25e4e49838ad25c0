/*
 * Hosts the team section. A nav button's Tag selects which child view goes into TeamContent, and
 * each view is a fresh instance, so no view keeps state between visits. The home view is shown on
 * construction, with its navigation events wired to ShowDrivers and ShowPodcast.
 */
using System.Windows;
using System.Windows.Controls;
using BridaLor.Services;

namespace BridaLor.Views;

public partial class TeamShellView : UserControl
{
    public TeamShellView()
    {
        InitializeComponent();
        ShowTeamHome();
    }

    private void TeamNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        // A button without a Tag falls back to "Team", and tags not listed below do nothing.
        var section = button.Tag?.ToString() ?? "Team";
        switch (section)
        {
            case "Team":
                ShowTeamHome();
                break;
            case "Drivers":
                ShowDrivers();
                break;
            case "Podcast":
                ShowPodcast();
                break;
            case "Events":
            case "Kontakt":
                MessageBox.Show(LocalizationService.Get("TeamSectionComingSoon"), "Team calnevo");
                break;
        }
    }

    private void ShowTeamHome()
    {
        // Handlers are attached to each new home instance, and the previous instance is dropped
        // when the content is replaced.
        var home = new TeamHomeView();
        home.NavigateToDriversRequested += ShowDrivers;
        home.NavigateToPodcastRequested += ShowPodcast;
        TeamContent.Content = home;
    }

    private void ShowDrivers()
    {
        TeamContent.Content = new TeamDriversView();
    }

    private void ShowPodcast()
    {
        TeamContent.Content = new TeamPodcastView();
    }
}
