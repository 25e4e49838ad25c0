/*
 * Fills a team roster panel with one card per member from a fixed list, in list order. The
 * constructor loads the XAML first and then builds the cards, because the panel and the resources
 * the cards use come from that markup. Each card is a bordered stack with the name in a heading
 * font and the role text below it. Fonts and brushes are looked up once when the card is built,
 * while the role text stays bound to a language resource.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BridaLor.Views;

public partial class TeamDriversView : UserControl
{
    /// <summary>
    /// Each entry pairs a display name with a role key. The key is never shown itself; it becomes a
    /// resource name such as "Language_TeamRoleDriver" when the card is built. The order here is
    /// the order on screen.
    /// </summary>
    private static readonly IReadOnlyList<(string Name, string RoleKey)> TeamMembers =
    [
        ("Anton Becker", "TeamRoleFounder"),
        ("Bernd Keller", "TeamRoleCoAdmin"),
        ("Carla Neumann", "TeamRoleManagement"),
        ("David Lorenz", "TeamRoleManagement"),
        ("Emil Hartmann", "TeamRoleOrganization"),
        ("Frank Vogel", "TeamRoleDriver"),
        ("Georg Richter", "TeamRoleDriver"),
        ("Hanna Krause", "TeamRoleDriver"),
        ("Ingo Seidel", "TeamRoleDriver"),
        ("Jonas Albrecht", "TeamRoleDriver"),
        ("Kevin Roth", "TeamRoleDriver"),
        ("Lukas Winter", "TeamRoleDriver"),
        ("Martin Fuchs", "TeamRoleDriver"),
        ("Nils Brenner", "TeamRoleDriver"),
        ("Oliver Haas", "TeamRoleDriver"),
        ("Paul Lindner", "TeamRoleCandidate"),
        ("Ralf Kühn", "TeamRoleCandidate"),
        ("Simon Graf", "TeamRoleCandidate"),
        ("Tobias Jung", "TeamRoleCandidate"),
        ("Uwe Sommer", "TeamRoleCandidate")
    ];

    public TeamDriversView()
    {
        InitializeComponent();
        // Must come after InitializeComponent, since TeamMembersPanel and the resources read by
        // FindResource only exist once the XAML is loaded.
        BuildTeamMemberCards();
    }

    private void BuildTeamMemberCards()
    {
        foreach (var member in TeamMembers)
            TeamMembersPanel.Children.Add(CreateMemberCard(member.Name, member.RoleKey));
    }

    private Border CreateMemberCard(string name, string roleKey)
    {
        var stack = new StackPanel { Margin = new Thickness(0) };

        stack.Children.Add(new TextBlock
        {
            Text = name,
            FontFamily = (FontFamily)FindResource("TeamHeadingFont"),
            FontSize = 16,
            Foreground = (Brush)FindResource("TeamTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });

        var role = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("TeamBodyFont"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = (Brush)FindResource("TeamSubTextBrush")
        };
        // Unlike FindResource, SetResourceReference keeps following the key, so swapping the
        // language resources updates the role text on existing cards without rebuilding them.
        role.SetResourceReference(TextBlock.TextProperty, $"Language_{roleKey}");
        stack.Children.Add(role);

        // The margin adds a 12-unit gap only to the right of and below each card, with none on the
        // top or left.
        return new Border
        {
            Background = (Brush)FindResource("TeamCardBrush"),
            BorderBrush = (Brush)FindResource("TeamBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 12, 12),
            Child = stack
        };
    }
}
