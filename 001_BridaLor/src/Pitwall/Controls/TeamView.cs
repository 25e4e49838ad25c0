/*
 * Builds its whole UI in code and connects the room client with this machine. The client pulls
 * this car's data through CaptureCar and passes incoming pit orders to HandlePit, while Tick
 * stores the newest session and frame and then repaints. Every button action goes through Run,
 * which shows success or the error in the status line and then calls PaintRoom. PaintRoom rebuilds
 * the member rows only when a signature of the room state changes, and it refreshes the notes box
 * only when the room or its notes revision changes. A demo flag swaps the live state for a fixed
 * example room, and after Shutdown both Run and Tick do nothing.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision.Telemetry;
using Calnevo.Localization;
using DalraTor.Module.Rooms;

namespace BridaLor.Pitwall;

/// <summary>
/// The Team section of the Pitwall page: creates or joins a room on the team server, lists the
/// members with their roles, keeps the room notes, shares this machine's car data and carries out
/// the pit orders and BB/TC/ABS steps the engineer sends to this car.
/// </summary>
public sealed class TeamView : UserControl
{
    readonly PitwallTeamClient _client = new();
    readonly TextBox _server = new() { Text = PitwallTeamClient.ServerAddress }, _name = new(), _roomName = new(), _password = new(), _code = new(), _access = new();
    readonly TextBox _notes = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
    readonly LocalTextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    readonly LocalTextBlock _roomText = new() { FontSize = 16, FontWeight = FontWeights.SemiBold };
    readonly StackPanel _members = new();
    readonly LocalCheckBox _shareInputs = new() { Content = "Meine Inputs für Renningenieure freigeben", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    readonly LocalCheckBox _selfRoles = new() { Content = "Mitglieder dürfen ihre Rolle selbst wechseln", IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
    readonly LocalTextBlock _transferText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
    readonly LocalButton _acceptTransfer = new() { Content = "Raumleitung annehmen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
    readonly LocalButton _cancelTransfer = new() { Content = "Angebot verwerfen", Padding = new Thickness(10, 4, 10, 4) };
    readonly StackPanel _transfer = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Written by Tick and read by CaptureCar for the client; volatile so the reader sees the
    /// newest reference.
    /// </summary>
    volatile VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    volatile VisionTelemetryFrame _frame = VisionTelemetryFrame.Disconnected;
    TeamRoomGrant? _grant;
    /// <summary>
    /// _share mirrors the checkbox so that CaptureCar, which runs for the client's send loop, reads
    /// a plain bool instead of the control.
    /// </summary>
    bool _example, _closed, _share = true;
    /// <summary>
    /// Random for each instance. It goes out with every car update, and HandlePit requires it back
    /// on each order, so only orders aimed at this running view are carried out.
    /// </summary>
    readonly string _pitGrant = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Both keys start empty. The first PaintRoom with no room therefore sets the notes key to "/"
    /// and builds the (empty) member list once.
    /// </summary>
    string _membersSignature = "";
    string _notesKey = "";

    /// <summary>Carries out pit orders on this machine; the Pitwall page hands in its TelemetryManager.</summary>
    public TelemetryManager? Telemetry { get; set; }

    public TeamView()
    {
        // Hooks the client's callbacks before any room is joined, so the first car update and the
        // first pit order already reach this view.
        _client.DataSource = CaptureCar;
        _client.PitCommandHandler = HandlePit;
        var root = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new LocalTextBlock { Text = "TEAMRAUM", FontSize = 11, Foreground = Brushes.Silver });
        root.Children.Add(_roomText);
        root.Children.Add(_status);
        var forms = new WrapPanel();
        var create = Form("Raum erstellen", ("Teamserver", _server), ("Dein Name", _name), ("Raumname", _roomName), ("Eigenes Passwort (optional)", _password));
        var createButton = new LocalButton { Content = "Erstellen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // An empty password field is sent as null rather than an empty string.
        createButton.Click += async (_, _) => await Run(() => _client.CreateAsync(_server.Text, _name.Text, _roomName.Text, _password.Text.Length == 0 ? null : _password.Text));
        create.Children.Add(createButton);
        var join = Form("Raum beitreten", ("Raumcode", _code), ("Raumpasswort", _access));
        var joinButton = new LocalButton { Content = "Beitreten", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        joinButton.Click += async (_, _) => await Run(() => _client.JoinAsync(_server.Text, _name.Text, _code.Text, _access.Text));
        join.Children.Add(joinButton);
        forms.Children.Add(create); forms.Children.Add(join);
        root.Children.Add(forms);
        root.Children.Add(new LocalTextBlock { Text = "MITGLIEDER", FontSize = 11, Foreground = Brushes.Silver, Margin = new Thickness(0, 12, 0, 4) });
        root.Children.Add(_members);
        // Passing false keeps the demo flag and shows the saved message instead of the connect
        // message.
        _selfRoles.Click += async (_, _) => await Run(() => _client.SetSelfRoleSwitchAsync(_selfRoles.IsChecked == true), false);
        root.Children.Add(_selfRoles);
        // With no state or no transfer, an empty id is sent; the panel with these buttons is
        // hidden in that case anyway.
        _acceptTransfer.Click += async (_, _) => await Run(() => _client.AcceptOwnershipAsync(_client.State?.TransferId ?? ""), false);
        _cancelTransfer.Click += async (_, _) => await Run(() => _client.CancelOwnershipAsync(_client.State?.TransferId ?? ""), false);
        var transferButtons = new StackPanel { Orientation = Orientation.Horizontal };
        transferButtons.Children.Add(_acceptTransfer); transferButtons.Children.Add(_cancelTransfer);
        _transfer.Children.Add(_transferText); _transfer.Children.Add(transferButtons);
        root.Children.Add(_transfer);
        _shareInputs.Click += (_, _) => _share = _shareInputs.IsChecked == true;
        root.Children.Add(_shareInputs);
        root.Children.Add(new LocalTextBlock { Text = "NOTIZEN", FontSize = 11, Foreground = Brushes.Silver, Margin = new Thickness(0, 12, 0, 4) });
        root.Children.Add(_notes);
        var saveNotes = new LocalButton { Content = "Notizen speichern", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Sends the revision the box was loaded from, or 0 with no room.
        saveNotes.Click += async (_, _) => await Run(() => _client.SaveNotesAsync(_notes.Text, _client.State?.NotesRevision ?? 0), false);
        root.Children.Add(saveNotes);
        var leave = new LocalButton { Content = "Raum verlassen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Bypasses Run, so leaving never changes the status line and still works when the stop
        // throws nothing to report.
        leave.Click += async (_, _) => { _example = false; await _client.StopAsync(); PaintRoom(); };
        root.Children.Add(leave);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PaintRoom();
    }

    static StackPanel Form(string title, params (string Label, TextBox Box)[] fields)
    {
        var form = new StackPanel { Width = 300, Margin = new Thickness(0, 8, 24, 8) };
        form.Children.Add(new LocalTextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        foreach (var (label, box) in fields)
        {
            form.Children.Add(new LocalTextBlock { Text = label, FontSize = 10, Foreground = Brushes.Silver, Margin = new Thickness(0, 4, 0, 2) });
            form.Children.Add(box);
        }
        return form;
    }

    /// <summary>
    /// connecting selects both the status texts and whether the demo is dropped. PaintRoom runs
    /// after success and after failure alike, so the view always shows the client's latest state.
    /// </summary>
    async Task Run(Func<Task> action, bool connecting = true)
    {
        if (_closed) return;
        if (connecting) { _example = false; _status.Text = "Verbinde …"; }
        // Any exception from the action becomes the status text and is logged; it is not rethrown
        // to the click handler.
        try { await action(); _status.Text = connecting ? "Verbunden." : "Gespeichert."; }
        catch (Exception ex) { _status.Text = ex.Message; DebugLogger.Log("Teamraum: " + ex.Message); }
        PaintRoom();
    }

    /// <summary>Takes the newest session and frame, which the send loop shares, and repaints the member list when it changed.</summary>
    public void Tick(VisionSessionSnapshot session, VisionTelemetryFrame frame)
    {
        if (_closed) return;
        _session = session; _frame = frame;
        PaintRoom();
    }

    /// <summary>
    /// In demo mode the state is fixed and reports connected, example and a receive age of 0.
    /// Otherwise the client's live state and connection are passed through unchanged.
    /// </summary>
    public TeamRoomSnapshot CaptureRoom() => _example
        ? new(new TeamState { ProtocolVersion = 9, SelfId = "demo", RoomCode = "DEMO", Members = [new() { Id = "demo", Name = "Du", Role = "Renningenieur", CanViewPitwall = true }, new() { Id = "demo-driver", Name = "Beispielfahrer", Role = "Fahrer" }] }, true, true, 0)
        : new(_client.State, _client.IsConnected, false, _client.ReceiveAge);

    public Task SendPitCommandAsync(TeamPitRequest request) => _client.SendPitAsync(request);

    /// <summary>The grant the operations password unlocked; null withdraws it.</summary>
    public void ApplyAccess(TeamRoomGrant? grant)
    {
        _grant = grant;
        _status.Text = grant is null ? "" : "Rennleitungsinfos freigegeben.";
    }

    /// <summary>Asks before a planned room replaces a room this machine is still connected to.</summary>
    public bool ConfirmPlannedRoom() => !_client.IsConnected || MessageBox.Show(ModuleLanguage.Text("Aktuellen Teamraum verlassen und dem geplanten Raum beitreten?"),
        ModuleLanguage.Text("Teamraum"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void StartPlannedDemo()
    {
        // The stop is not awaited. The demo flag set next makes CaptureRoom ignore the client from
        // this point on.
        _ = _client.StopAsync();
        _example = true; _status.Text = "Beispielraum · keine Live-Daten.";
        PaintRoom();
    }

    /// <summary>Joins the room the web planner hands over: {roomCode, accessKey, ownerKey}.</summary>
    public Task JoinPlannedRoom(JsonElement room)
    {
        // Missing keys and non-string values read as empty strings.
        string Read(string name) => room.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // An empty name field falls back to the signed-in profile's email, or to an empty string
        // when there is none.
        return Run(() => _client.JoinPlannedAsync(string.IsNullOrWhiteSpace(_name.Text) ? AccountSession.Current.Profile?.Email ?? "" : _name.Text, Read("roomCode"), Read("accessKey"), Read("ownerKey")));
    }

    public void Shutdown()
    {
        if (_closed) return;
        _closed = true;
        // Setting _closed first stops later Run and Tick calls; the client's disposal is not
        // awaited.
        _ = _client.DisposeAsync().AsTask();
    }

    void PaintRoom()
    {
        var room = CaptureRoom();
        var state = room.State;
        _roomText.Text = state is null ? ModuleLanguage.Text("Kein Raum verbunden") : ModuleLanguage.Text("Raum") + " " + state.RoomCode + (room.IsConnected ? "" : " · " + ModuleLanguage.Text("getrennt"));
        // The room's notes replace the box's text whenever the room or their revision changes.
        string notesKey = state?.RoomCode + "/" + state?.NotesRevision;
        if (notesKey != _notesKey) { _notesKey = notesKey; _notes.Text = state?.Notes ?? ""; }
        var members = state?.Members ?? [];
        // Tick repaints every frame, so the rows, combo boxes and transfer panel are rebuilt only
        // when a member field, the owner, the self-switch setting or the transfer changes;
        // otherwise the method returns here.
        string signature = string.Join("|", members.Select(m => m.Id + m.Name + m.Role + m.CanViewPitwall + (m.Data?.Number ?? ""))) + state?.OwnerId + state?.SelfRoleSwitch + state?.TransferId + state?.TransferTo;
        if (signature == _membersSignature) return;
        _membersSignature = signature;
        _members.Children.Clear();
        // The owner sets every role and offers the room; a member switches its own role where the room allows it.
        bool owner = state is not null && state.OwnerId == state.SelfId && !room.IsExample;
        foreach (var member in members)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // state is non-null whenever members is non-empty. Own-row editing needs the room's
            // self-switch setting, and nothing is editable in a demo room.
            var role = new LocalComboBox { Width = 150, ItemsSource = new[] { "Fahrer", "Renningenieur" }, SelectedItem = member.Role, IsEnabled = !room.IsExample && (owner || member.Id == state!.SelfId && state.SelfRoleSwitch) };
            // The selection is set before the handler is attached, and the comparison with
            // member.Role stops a reselection of the current role from sending anything.
            role.SelectionChanged += async (_, _) => { if (role.SelectedItem is string chosen && chosen != member.Role) await Run(() => _client.SetRoleAsync(member.Id, chosen), false); };
            DockPanel.SetDock(role, Dock.Right);
            row.Children.Add(role);
            // The owner gets an offer button on every row except its own.
            if (owner && member.Id != state!.SelfId)
            {
                var offer = new LocalButton { Content = "Raumleitung anbieten", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
                offer.Click += async (_, _) => await Run(() => _client.OfferOwnershipAsync(member.Id), false);
                DockPanel.SetDock(offer, Dock.Right);
                row.Children.Add(offer);
            }
            row.Children.Add(new TextBlock { Text = member.Name + (member.Id == state!.SelfId ? " (" + ModuleLanguage.Text("du") + ")" : "") + (member.Id == state.OwnerId ? " · " + ModuleLanguage.Text("Raumleitung") : "") + (member.Data is { } car ? " · #" + car.Number : ""), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            _members.Children.Add(row);
        }
        _selfRoles.IsChecked = state?.SelfRoleSwitch == true;
        _selfRoles.IsEnabled = owner;
        // offered means the transfer targets this machine. In that case only it sees the accept
        // button; the other members see whom the room was offered to.
        bool offered = state?.TransferId is not null && state.TransferTo == state.SelfId;
        _transfer.Visibility = state?.TransferId is null ? Visibility.Collapsed : Visibility.Visible;
        // If the target is no longer in the member list, the name is formatted as empty.
        _transferText.Text = offered ? "Dir wird die Raumleitung angeboten." : string.Format(ModuleLanguage.Text("Raumleitung angeboten an {0}."), members.FirstOrDefault(m => m.Id == state?.TransferTo)?.Name);
        _acceptTransfer.Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>This machine's car for the room, built from the newest frame; null while not in a car.</summary>
    TeamCarData? CaptureCar()
    {
        // Copies both volatile fields once, so one call builds its data from one consistent
        // session and frame pair.
        var session = _session; var frame = _frame;
        // Returns null in demo mode, when telemetry is disconnected, when the local driver is not
        // in the car, or when the player's car index is missing from the session's drivers.
        if (_example || !frame.IsConnected || frame.LocalIsInCar != true || !session.Drivers.TryGetValue(frame.PlayerCarIdx, out var driver)) return null;
        // The key joins session identity and car number, e.g. "S1|42", so inputs from another
        // session or car are told apart.
        var inputs = new TeamDriverInputs(frame.SessionTime, session.SessionIdentity + "|" + driver.CarNumber, frame.ThrottleInput, frame.BrakeInput, frame.ClutchInput,
            frame.SteeringWheelRadians, frame.AbsActive, frame.WheelSlipActive);
        bool share = _share;
        // Speed turns m/s into km/h, so 50 m/s gives 180. With sharing off, inputs are sent as
        // null and the flag as false; invalid inputs are also sent as null.
        return new TeamCarData(session.SessionIdentity, session.TrackName, driver.CarNumber, string.IsNullOrWhiteSpace(driver.FullName) ? driver.DisplayName : driver.FullName, driver.TeamName,
            frame.PitwallFuelLitres, frame.Lap, frame.LapDistancePercent, frame.SpeedMetersPerSecond * 3.6f, frame.PlayerOnPitRoad, frame.PlayerIncidentCount,
            null, TeamCarControls.Capture(frame.TractionControl, frame.AbsSetting, frame.PitwallBrakeBias), frame.PitSettings,
            share && TeamDriverInputs.Valid(inputs) ? inputs : null, share, new TeamPitAccess(3, _pitGrant, frame.SessionTime),
            ["BB-", "BB+", "TC-", "TC+", "ABS-", "ABS+"], frame.SessionTime);
    }

    /// <summary>A pit order or a BB/TC/ABS step for this car: only with the grant this machine shares; the provider checks the car.</summary>
    string HandlePit(TeamPitDelivery delivery, TeamState state)
        => TeamPitPolicy.Valid(delivery.Request) && delivery.Request.Grant == _pitGrant ? Telemetry?.ApplyPitwallPitCommand(delivery.Request) ?? "rejected" : "rejected";
}
