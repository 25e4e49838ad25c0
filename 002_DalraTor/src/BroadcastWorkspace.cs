/*
 * Runs a local demo room inside the broadcast workspace and switches race operations between
 * example and live data. Starting the demo saves the current chat and draft and fills an in-memory
 * member list with an owner and four guests. The roster, role, host and chat controls are then
 * driven from that list until EndDemoRoom restores the saved chat and the real room controls. The
 * operations part selects cars in either the demo or the live race context, and builds the
 * operations view with a periodic access check and the rules for arming automation.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Linq;
using Microsoft.Win32;
using Calnevo.Localization;
using SVappsLAB.iRacingTelemetrySDK;
using System.Windows;
using System.Windows.Controls;

using System.Collections.Generic;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    /// <summary>
    /// True between StartDemoRoom and EndDemoRoom. The add and remove handlers do nothing while it
    /// is false, and automation cannot be armed while it is true.
    /// </summary>
    private bool _demoRoomActive;
    private readonly List<RoomParticipant> _demoRoomMembers = new();
    /// <summary>
    /// Chat items captured on start and replayed into ChatList on end, then reset to empty.
    /// </summary>
    private object[] _chatBeforeDemo = Array.Empty<object>();
    private string _chatDraftBeforeDemo = "";
    /// <summary>
    /// Counter for guest ids and default names. It is never decremented on removal, so ids stay
    /// distinct: after the four seeded guests, the next added guest is demo-guest-5, "Gast 5".
    /// </summary>
    private int _demoParticipantNumber;
    private const string DemoOwnerId = "demo-local-owner";
    /// <summary>
    /// Falls back to "Du" when no owner is in the list, for example after EndDemoRoom clears it.
    /// </summary>
    private string DemoOperatorName => _demoRoomMembers.FirstOrDefault(member => member.IsOwner)?.Name ?? "Du";

    private void StartDemoRoom_Click(object sender, RoutedEventArgs e) => StartDemoRoom();
    private void StartDemoRoom()
    {
        // Refuses to start during a demo, a room entry, a real session or shutdown, so an earlier
        // chat snapshot is not overwritten.
        if (_demoRoomActive || _roomEntryBusy || _room.HasActiveRoomSession || _shutdownInProgress)
        {
            return;
        }
        _demoRoomActive = true;
        // ToArray copies the items now, because the list is cleared on the next lines.
        _chatBeforeDemo = ChatList.Items.Cast<object>().ToArray();
        _chatDraftBeforeDemo = ChatInput.Text;
        ChatList.Items.Clear();
        ChatInput.Clear();
        _demoParticipantNumber = 0;
        _demoRoomMembers.Clear();
        string ownerName = OperatorNameBox.Text.Trim();
        _demoRoomMembers.Add(new RoomParticipant
        {
            Id = DemoOwnerId, Name = ownerName.Length == 0 ? "Du" : ownerName, Role = "Reko-Leiter",
            IsOwner = true, IsDecisionAuthority = true
        });
        // Pre-increment gives these guests ids demo-guest-1 through demo-guest-4.
        foreach (string name in new[] { "Alex", "Lea", "Sam", "Chris" })
        {
            _demoRoomMembers.Add(new RoomParticipant { Id = $"demo-guest-{++_demoParticipantNumber}", Name = name, Role = "Beobachter" });
        }
        RefreshDemoRoster();
        // Index 1 is the first guest, because RefreshDemoRoster sorts the owner first.
        _roomMemberBox.SelectedIndex = 1;
        AddDemoSystemChat("SYSTEM: Raum erstellt.");
        RefreshDemoRoom();
    }

    private void RefreshDemoRoom()
    {
        // Presents the room as connected and owned even though no session exists, and hides or
        // disables the invite, integration and remote safety parts.
        ApplyRoomPresentation(connected: true, owner: true, active: true);
        DemoParticipantActions.Visibility = Visibility.Visible;
        RoomIntegrationStrip.Visibility = Visibility.Collapsed;
        RoomInviteExpander.Visibility = Visibility.Collapsed;
        RoomInviteText.Text = "";
        RemoteSafetyActions.IsEnabled = false;
        string projectName = ProjectNameBox.Text.Trim();
        ConnectedRoomTitle.Text = projectName.Length == 0 ? "Mein Arbeitsraum" : projectName;
        RoomStatusText.Text = $"{_demoRoomMembers.Count} MITGLIEDER · DU BIST RAUMLEITER";
        LeaveRoomButton.Content = "RAUM VERLASSEN";
    }
    private void RefreshDemoRoster()
    {
        string? selectedId = (_roomMemberBox.SelectedItem as RoomParticipant)?.Id;
        // Descending on IsOwner puts true first, so the owner leads and the rest follow by name.
        RoomParticipant[] members = _demoRoomMembers.OrderByDescending(member => member.IsOwner).ThenBy(member => member.Name).ToArray();
        // Setting the source to null forces a rebind, since the same participant objects may have
        // been changed in place, for example their role.
        RoomRosterList.ItemsSource = null;
        RoomRosterList.ItemsSource = members;
        _roomMemberBox.ItemsSource = members;
        // Keeps the previous selection by id, else picks the first non-owner, else the first
        // member.
        _roomMemberBox.SelectedItem = members.FirstOrDefault(member => member.Id == selectedId) ?? members.FirstOrDefault(member => !member.IsOwner) ?? members.First();
        RoomStatusText.Text = $"{_demoRoomMembers.Count} MITGLIEDER · DU BIST RAUMLEITER";
    }
    private void AssignDemoRole()
    {
        // Acts only on a member of this demo list and a string role taken from the role box.
        if (_roomMemberBox.SelectedItem is not RoomParticipant participant || !_demoRoomMembers.Contains(participant) || _roomMemberRoleBox.SelectedItem is not string role) return;
        if (participant.IsOwner)
        {
            AddDemoSystemChat("SYSTEM: Du bist Raumleiter. Wähle ein anderes Mitglied.");
            return;
        }
        // Any role outside these four names is ignored without a message.
        if (role is not ("Reko-Leiter" or "Rennkommission" or "Broadcaster" or "Beobachter")) return;
        participant.Role = role;
        RefreshDemoRoster();
        AddDemoSystemChat($"SYSTEM: {participant.Name} hat jetzt die Rolle {role}.");
    }

    private void SelectDemoIRacingHost()
    {
        if (_roomMemberBox.SelectedItem is not RoomParticipant participant || !_demoRoomMembers.Contains(participant)) return;
        // Marks exactly the selected object as host by reference identity and clears the flag on
        // every other member.
        foreach (RoomParticipant member in _demoRoomMembers) member.IsIRacingHost = ReferenceEquals(member, participant);
        RefreshDemoRoster();
        AddDemoSystemChat("SYSTEM: " + participant.Name + " wurde als iRacing-Host ausgewählt.");
    }

    private void AddDemoParticipant_Click(object sender, RoutedEventArgs e)
    {
        // Caps the room at 16 members, owner included.
        if (!_demoRoomActive || _demoRoomMembers.Count >= 16) return;
        int number = ++_demoParticipantNumber;
        RoomParticipant participant = new() { Id = $"demo-guest-{number}", Name = $"Gast {number}", Role = "Beobachter" };
        _demoRoomMembers.Add(participant);
        RefreshDemoRoster();
        _roomMemberBox.SelectedItem = participant;
        AddDemoSystemChat("SYSTEM: " + participant.Name + " ist dem Raum beigetreten.");
    }

    private void RemoveDemoParticipant_Click(object sender, RoutedEventArgs e)
    {
        // The owner cannot be removed, and Remove returning false also ends the method.
        if (!_demoRoomActive || _roomMemberBox.SelectedItem is not RoomParticipant participant || participant.IsOwner || !_demoRoomMembers.Remove(participant)) return;
        MemberEditorPopup.IsOpen = false;
        RefreshDemoRoster();
        AddDemoSystemChat("SYSTEM: " + participant.Name + " hat den Raum verlassen.");
    }

    /// <summary>
    /// System lines pass through ModuleLanguage.Text before they are shown.
    /// </summary>
    private void AddDemoSystemChat(string text) => AddDemoChat(ModuleLanguage.Text(text));
    private void AddDemoChat(string text)
    {
        ChatList.Items.Add(text);
        while (ChatList.Items.Count > 200) ChatList.Items.RemoveAt(0);
        ChatList.ScrollIntoView(ChatList.Items[^1]);
    }

    private void EndDemoRoom()
    {
        MemberEditorPopup.IsOpen = false;
        _demoRoomActive = false;
        _demoRoomMembers.Clear();
        ChatList.Items.Clear();
        foreach (object message in _chatBeforeDemo) ChatList.Items.Add(message);
        _chatBeforeDemo = Array.Empty<object>();
        ChatInput.Text = _chatDraftBeforeDemo;
        _chatDraftBeforeDemo = "";
        DemoParticipantActions.Visibility = Visibility.Collapsed;
        RoomIntegrationStrip.Visibility = Visibility.Visible;
        RoomInviteExpander.Visibility = Visibility.Visible;
        RemoteSafetyActions.IsEnabled = true;
        LeaveRoomButton.Content = "RAUM VERLASSEN";
        // Clears participant tracking and marks the room as not entered, so the normal room
        // presentation below shows the local, unconnected state.
        ResetRoomParticipantTracking();
        _roomEntered = false;
        RoomEntryPanel.Visibility = Visibility.Collapsed;
        RoomStatusText.Text = "LOKAL · NICHT VERBUNDEN";
        RefreshRoomPresentation();
        UpdateResumeRoomButton();
    }

    /// <summary>
    /// In example mode, operations read the demo context instead of the live race context.
    /// </summary>
    private RaceControlWorkspaceContext OperationsContext => _overviewExample ? _operationsDemo.Context : _raceContext;
    private event Action? OperationsModeChanged;
    public event Action<int, string>? OperationsDriverSelected;

    public Task<(bool Success, string Message)> ReturnRaceOverviewLiveAsync() =>
        SendReplayAndTrackAsync(new ReplayControlCommand { Action = "live" });

    public void SetRaceOverviewFocus(int index, string number, bool example)
    {
        // Acts only when the mode actually changes: it disarms automation, starts or stops the
        // demo, then notifies OperationsModeChanged subscribers.
        if (_overviewExample != example)
        {
            _overviewExample = example;
            IOperations.DesignMode = example;
            _automation.Disarm();
            if (example) _operationsDemo.Start(true);
            else _operationsDemo.Stop();
            OperationsModeChanged?.Invoke();
        }
        if (example)
        {
            // Cars match only when both index and number agree. An unmatched example car leaves
            // the current selection unchanged.
            RaceCarItem? car = _operationsDemo.Context.Cars.FirstOrDefault(item => item.CarIdx == index && item.Number == number);
            if (car is null) return;
            _operationsDemo.Context.SelectedIncident = null;
            _operationsDemo.Context.SelectedCar = car;
            return;
        }
        // In live mode, an unmatched car still clears the incident selection and sets SelectedCar
        // to null.
        RaceCarItem? realCar = _raceContext.Cars.FirstOrDefault(item => item.CarIdx == index && item.Number == number);
        _raceContext.SelectedIncident = null;
        IncidentGrid.SelectedItem = null;
        _raceContext.SelectedCar = realCar;
    }

    public FrameworkElement CreateRaceOperationsView(Func<bool>? access = null)
    {
        // With no delegate, access is always granted.
        _operationsAccess = access ?? (() => true);
        _operationsAccessTimer.Tick += (_, _) =>
        {
            // When access is lost, disarms automation, stops the demo and hides the operations
            // window.
            if (!_operationsAccess()) { _automation.Disarm(); _operationsDemo.Stop(); _operationsWindow?.Hide(); }
        };
        _operationsAccessTimer.Start();
        // Arming needs access, no shutdown, no example mode and no demo room. During a real
        // session, the room must also be connected and the local participant's role must pass the
        // leader check.
        _automation.CanArm = () => _operationsAccess() && !_shutdownInProgress && !_overviewExample && !_demoRoomActive &&
            (!_room.HasActiveRoomSession || (_room.IsConnected && RaceControlRolePolicy.IsLeader(_roomParticipants.GetValueOrDefault(_room.LocalParticipantId)?.Role)));
        // Persist writes the workspace state to _savePath as indented JSON.
        _automation.Persist = () => WorkspacePersistence.Save(_savePath, _state, new JsonSerializerOptions { WriteIndented = true });
        return BuildOperationsView(false);
    }
}
