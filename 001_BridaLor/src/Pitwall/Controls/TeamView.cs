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
    volatile VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    volatile VisionTelemetryFrame _frame = VisionTelemetryFrame.Disconnected;
    TeamRoomGrant? _grant;
    bool _example, _closed, _share = true;
    readonly string _pitGrant = Guid.NewGuid().ToString("N");
    string _membersSignature = "";

    /// <summary>Carries out pit orders on this machine; the Pitwall page hands in its TelemetryManager.</summary>
    public TelemetryManager? Telemetry { get; set; }

    public TeamView()
    {
        _client.DataSource = CaptureCar;
        _client.PitCommandHandler = HandlePit;
        var root = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new LocalTextBlock { Text = "TEAMRAUM", FontSize = 11, Foreground = Brushes.Silver });
        root.Children.Add(_roomText);
        root.Children.Add(_status);
        var forms = new WrapPanel();
        var create = Form("Raum erstellen", ("Teamserver", _server), ("Dein Name", _name), ("Raumname", _roomName), ("Eigenes Passwort (optional)", _password));
        var createButton = new LocalButton { Content = "Erstellen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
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
        _shareInputs.Click += (_, _) => _share = _shareInputs.IsChecked == true;
        root.Children.Add(_shareInputs);
        root.Children.Add(new LocalTextBlock { Text = "NOTIZEN", FontSize = 11, Foreground = Brushes.Silver, Margin = new Thickness(0, 12, 0, 4) });
        root.Children.Add(_notes);
        var saveNotes = new LocalButton { Content = "Notizen speichern", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        saveNotes.Click += async (_, _) => await Run(() => _client.SaveNotesAsync(_notes.Text, DateTime.UtcNow.Ticks), false);
        root.Children.Add(saveNotes);
        var leave = new LocalButton { Content = "Raum verlassen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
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

    async Task Run(Func<Task> action, bool connecting = true)
    {
        if (_closed) return;
        if (connecting) { _example = false; _status.Text = "Verbinde …"; }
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
        _ = _client.StopAsync();
        _example = true; _status.Text = "Beispielraum · keine Live-Daten.";
        PaintRoom();
    }

    /// <summary>Joins the room the web planner hands over: {roomCode, accessKey, ownerKey}.</summary>
    public Task JoinPlannedRoom(JsonElement room)
    {
        string Read(string name) => room.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        return Run(() => _client.JoinPlannedAsync(_name.Text, Read("roomCode"), Read("accessKey"), Read("ownerKey")));
    }

    public void Shutdown()
    {
        if (_closed) return;
        _closed = true;
        _ = _client.DisposeAsync().AsTask();
    }

    void PaintRoom()
    {
        var room = CaptureRoom();
        var state = room.State;
        _roomText.Text = state is null ? ModuleLanguage.Text("Kein Raum verbunden") : ModuleLanguage.Text("Raum") + " " + state.RoomCode + (room.IsConnected ? "" : " · " + ModuleLanguage.Text("getrennt"));
        var members = state?.Members ?? [];
        string signature = string.Join("|", members.Select(m => m.Id + m.Name + m.Role + m.CanViewPitwall + (m.Data?.Number ?? "")));
        if (signature == _membersSignature) return;
        _membersSignature = signature;
        _members.Children.Clear();
        bool engineer = members.Any(m => m.Id == state!.SelfId && m.Role == "Renningenieur");
        foreach (var member in members)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var role = new LocalComboBox { Width = 150, ItemsSource = new[] { "Fahrer", "Renningenieur" }, SelectedItem = member.Role, IsEnabled = engineer && !room.IsExample };
            role.SelectionChanged += async (_, _) => { if (role.SelectedItem is string chosen && chosen != member.Role) await Run(() => _client.SetRoleAsync(member.Id, chosen), false); };
            DockPanel.SetDock(role, Dock.Right);
            row.Children.Add(role);
            row.Children.Add(new TextBlock { Text = member.Name + (member.Id == state!.SelfId ? " (du)" : "") + (member.Data is { } car ? " · #" + car.Number : ""), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            _members.Children.Add(row);
        }
    }

    /// <summary>This machine's car for the room, built from the newest frame; null while not in a car.</summary>
    TeamCarData? CaptureCar()
    {
        var session = _session; var frame = _frame;
        if (_example || !frame.IsConnected || frame.LocalIsInCar != true || !session.Drivers.TryGetValue(frame.PlayerCarIdx, out var driver)) return null;
        var inputs = new TeamDriverInputs(frame.SessionTime, session.SessionIdentity + "|" + driver.CarNumber, frame.ThrottleInput, frame.BrakeInput, frame.ClutchInput,
            frame.SteeringWheelRadians, frame.AbsActive, frame.WheelSlipActive);
        bool share = _share;
        return new TeamCarData(session.SessionIdentity, session.TrackName, driver.CarNumber, driver.DisplayName, driver.TeamName,
            frame.PitwallFuelLitres, frame.Lap, frame.LapDistancePercent, frame.SpeedMetersPerSecond * 3.6f, frame.PlayerOnPitRoad, frame.PlayerIncidentCount,
            null, TeamCarControls.Capture(frame.TractionControl, frame.AbsSetting, frame.PitwallBrakeBias), frame.PitSettings,
            share && TeamDriverInputs.Valid(inputs) ? inputs : null, share, new TeamPitAccess(3, _pitGrant, frame.SessionTime),
            ["BB-", "BB+", "TC-", "TC+", "ABS-", "ABS+"], frame.SessionTime);
    }

    /// <summary>A pit order or a BB/TC/ABS step for this car: only with the grant this machine shares; the provider checks the car.</summary>
    string HandlePit(TeamPitDelivery delivery, TeamState state)
        => TeamPitPolicy.Valid(delivery.Request) && delivery.Request.Grant == _pitGrant ? Telemetry?.ApplyPitwallPitCommand(delivery.Request) ?? "rejected" : "rejected";
}
