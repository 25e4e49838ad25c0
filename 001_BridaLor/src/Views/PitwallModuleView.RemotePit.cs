/*
 * Builds a remote pit-service request for the focused car from the shared team room, and sends it
 * after the user confirms it. It also feeds per-car observations into `_serviceHistory`, which the
 * fuel-consumption text and the pit-visit window read back. CapturePitRequest is the single gate:
 * PaintRemotePit uses it to enable the send button, and SendRemotePit_Click calls it twice, before
 * and after the confirmation dialog. InitializeFocusWidget fills `_focusFields` and
 * `_focusGroups`, and ApplyFocusOptions later uses them to show or hide fields and whole groups.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Calnevo.Localization;
using BridaLor.Pitwall;
using BridaLor.Services;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views;

public partial class PitwallModuleView
{
    /// <summary>
    /// Returns null unless every gate passes, so a non-null result means the request can be sent as
    /// built. The gates are the view flags, a live and undelayed frame, no race-control mode, the
    /// "pitwall" account access, a connected non-example room with data under 1 second old, and a
    /// self member allowed to view the pit wall.
    /// </summary>
    TeamPitRequest? CapturePitRequest()
    {
        var room=TeamView.CaptureRoom();
        var state=room.State;
        if(_example || _editing || _closed || !IsUnlocked || !_model.IsLive
            || PitwallPlayback.IsDelayed(_strategyFrame) || _raceControl)return null;
        var account=AccountSession.Current;
        // `state?.ProtocolVersion<5` is false when state is null, because a lifted comparison with
        // null is false; the following `state is null` check is what rejects a missing state.
        // Before protocol 8 the self member must also have the role "Renningenieur".
        if(!account.HasAccess("pitwall") || room.IsExample || !room.IsConnected || room.ReceiveAge>=1
            || state?.ProtocolVersion<5 || state is null || !state.Members.Any(m=>
                m.Id==state.SelfId && (state.ProtocolVersion>=8 || m.Role=="Renningenieur") && m.CanViewPitwall))return null;
        var row=_model.Rows.FirstOrDefault(r=>r.CarIdx==_focus);
        // Fuel must parse as a whole number from 0 to 300 inclusive, so an empty or decimal entry
        // such as "12.5" blocks the request.
        if(row is null || !int.TryParse(_remoteFuel.Text,out var fuel) || fuel<0 || fuel>300)return null;
        // A target member's data counts as fresh when its own age plus the room's receive age is
        // under 1 second. Its session, car number and driver must match the focused row, and it
        // must carry pit access.
        var targets=state.Members.Where(m=>m.Data is {} data && m.AgeSeconds+room.ReceiveAge<1
            && data.SessionId==_strategySession.SessionIdentity && data.Number==row.Number
            && data.Driver==row.Driver && data.PitAccess is not null).ToArray();
        // Both zero matches and duplicate matches, such as two members reporting the same car,
        // block sending.
        if(targets.Length!=1)return null;
        var target=targets[0];
        var data=target.Data!;
        // Maps to three states: "On" gives true, "Off" gives false, and anything else, including
        // the default "Keep", gives null, which means unchanged.
        bool? repair=_remoteRepair.SelectedValue as string switch{"On"=>true,"Off"=>false,_=>null};
        // Only an explicit repair choice needs protocol 7 and pit service version 2; "Keep" passes
        // with older peers.
        if(repair.HasValue && (state.ProtocolVersion<7 || data.PitAccess!.ServiceVersion<2))return null;
        // Each capture gets a fresh id, so two captures of identical settings differ only in Id.
        // Tires change only when "All" is selected.
        return new(Guid.NewGuid().ToString("N"),target.Id,data.PitAccess!.Grant,data.SessionId,
            data.Number,data.Driver,data.PitAccess.SessionTime,fuel,
            _remoteTires.SelectedValue as string=="All",repair,null);
    }
    void PaintRemotePit()
    {
        // When the focused car or the session changes, the pending id and the inputs are cleared,
        // so a request status or fuel entry never carries over to another car.
        var key=_sessionIdentity+"|"+_focus;
        if(_remoteSelection!=key){_remoteSelection=key;_remotePitId="";_remotePitExpander.IsExpanded=false;
            _remoteTires.SelectedValue="None";_remoteRepair.SelectedValue="Keep";_remoteFuel.Text="";}
        // The full gate is re-evaluated on every paint, so stale team data disables the button
        // without any other trigger.
        _sendRemotePit.IsEnabled=!_remotePitBusy && CapturePitRequest() is not null;
        _sendRemotePit.ToolTip="Benötigt aktuelle Teamdaten und die Boxenfreigabe des Fahrers. Tankmenge in ganzen Litern. Reifendrücke bleiben unverändert.";
        if(_remotePitId.Length==0){_remotePitStatus.Text="Verfügbar für aktuelle Fahrzeuge im gemeinsamen Teamraum.";return;}
        var result=TeamView.CaptureRoom().State?.PitResult;
        // A room result counts only when its Id equals the id that was sent; any other result
        // leaves the status pending.
        var status=result?.Id==_remotePitId?result.Status:"pending";
        // Example: sent at 10.0 s, no matching result by 14.1 s, so the status becomes "unknown"
        // and the user is told to check in the car.
        if(status=="pending" && DateTime.UtcNow-_remotePitSent>TimeSpan.FromSeconds(4))status="unknown";
        // Statuses not listed here, including "pending", show the waiting text.
        _remotePitStatus.Text=_remotePitTarget+" · "+ModuleLanguage.Text(status switch
        {
            "sent"=>"An iRacing gesendet. Bitte Boxeneinstellungen im Auto prüfen.",
            "rejected"=>"Nicht gesendet: Freigabe, Rolle oder Fahrzeugdaten prüfen.",
            "expired"=>"Abgelaufen. Keine automatische Wiederholung; im Auto prüfen.",
            "failed"=>"Versand fehlgeschlagen; Einstellungen im Auto prüfen.",
            "unknown"=>"Keine Bestätigung. Im Auto prüfen, bevor erneut gesendet wird.",
            _=>"Warte auf Fahrer-Control …"});
    }
    async void SendRemotePit_Click(object sender,RoutedEventArgs e)
    {
        // The busy flag blocks a second send while the awaited call is still running.
        if(_remotePitBusy)return;var request=CapturePitRequest();if(request is null)return;
        string driver="#"+request.Number+" · "+request.Driver,fuel=ModuleLanguage.Text("Nachtanken"),
            tires=ModuleLanguage.Text(request.ChangeTires ? "Alle vier Reifen" : "Kein Reifenwechsel"),
            repair=request.FastRepair switch{true=>"Fast Repair ein",false=>"Fast Repair aus",_=>"Fast Repair unverändert"};
        // Only Yes continues; closing the dialog counts as No.
        if(MessageBox.Show(driver+"\n"+fuel+": "+request.FuelLitres+" L\n"+ModuleLanguage.Text("Reifenwechsel")+": "+tires+"\n"
            +ModuleLanguage.Text(repair)+"\n\n"+ModuleLanguage.Text("Diese Einstellungen im Auto setzen?"),
            ModuleLanguage.Text("Boxenauftrag bestätigen"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // Captures again because the modal dialog lets room data, focus or inputs change while it
        // is open. Every field shown to the user is compared, so any change or lost gate cancels
        // without a message. Id is not compared, and the new capture's Id is the one tracked.
        var final=CapturePitRequest();
        if(final is null || final.TargetId!=request.TargetId || final.Grant!=request.Grant || final.SessionId!=request.SessionId
            || final.Number!=request.Number || final.Driver!=request.Driver || final.FuelLitres!=request.FuelLitres
            || final.ChangeTires!=request.ChangeTires || final.FastRepair!=request.FastRepair)return;
        // State is set before the await so that a repaint during sending shows the target with a
        // pending status.
        _remotePitBusy=true;_remotePitId=final.Id;_remotePitTarget="#"+final.Number+" · "+final.Driver;_remotePitSent=DateTime.UtcNow;
        // On any exception the send time is moved 5 seconds back, past the 4-second limit in
        // PaintRemotePit, so the status shows "unknown" at once. The finally block clears busy and
        // repaints in both cases.
        try{await TeamView.SendPitCommandAsync(final);}catch{_remotePitSent=DateTime.UtcNow.AddSeconds(-5);}finally{_remotePitBusy=false;PaintRemotePit();}
    }
    /// <summary>
    /// Skips non-live or delayed frames, so the history only records real-time samples.
    /// </summary>
    void ObserveServices()
    {
        var frame=_strategyFrame;if(!_model.IsLive || PitwallPlayback.IsDelayed(frame))return;
        foreach(var row in _model.Rows)
        {
            var idx=row.CarIdx;
            _teamCars.TryGetValue(row.Number,out var team);
            // For the local player sitting in the car, data built from the frame replaces any
            // shared team entry; speed is converted from m/s to km/h by ×3.6.
            if(!_example && idx==frame.PlayerCarIdx && frame.LocalIsInCar==true)
                team=new TeamCarData(_sessionIdentity,_strategySession.TrackName,row.Number,row.Driver,row.Team,
                    frame.PitwallFuelLitres,frame.Lap,frame.LapDistancePercent,frame.SpeedMetersPerSecond*3.6f,
                    frame.PlayerOnPitRoad,frame.PlayerIncidentCount,null,null,null,null,null,null,null,frame.SessionTime);
            // Team data is used only when its driver matches the row and it has a sample time,
            // taken from SampleTime or else the inputs' session time. It is passed with the flag
            // true.
            if(team is not null && team.Driver==row.Driver && (team.SampleTime??team.Inputs?.SessionTime) is {} sample)
                _serviceHistory.Observe(_sessionIdentity,row.Number,row.Driver,sample,team.Lap,team.LapPercent,
                    team.InPit,team,true);
            else if(frame.CarLap is {} laps && frame.CarLapDistancePercent is {} lapPercents && frame.OnPitRoad is {} pit
                && frame.CarTrackSurface is {} surfaces && idx>=0 && idx<laps.Length && idx<lapPercents.Length
                && idx<pit.Length && idx<surfaces.Length && surfaces[idx]>=0 && !(lapPercents[idx]<0))
                _serviceHistory.Observe(_sessionIdentity,row.Number,row.Driver,frame.SessionTime,
                    laps[idx],lapPercents[idx],pit[idx],null,false);
        }
    }
    void PaintFuelCalculation(PitwallRow? row,float? fuel)
    {
        // Example: 45 L with consumption 2.5 L per lap shows "Reichweite: 18.0 Runden"; without a
        // fuel value the range shows "—".
        double? consumption=row is null?null:_serviceHistory.Consumption(row.Number);
        _fuelCalculation.Text=consumption is null
            ?"Verbrauch: —\nBenötigt zwei vollständige Rundengrenzen mit Tankdaten."
            :$"Ø {consumption.Value.ToString("0.00")} L / Runde\n"
                +"Reichweite: "+(fuel is {} value?(value/consumption.Value).ToString("0.0")
                    +" Runden":"—");
        _fuelCalculation.ToolTip="Mittelwert der letzten bis zu 5 vollständig beobachteten Runden ohne Tanken oder Boxenfahrt.";
    }
    void OpenStopHistory()
    {
        // Needs a focused row and overview access; the window is non-modal and refreshes itself.
        var row=_model.Rows.FirstOrDefault(r=>r.CarIdx==_focus);if(row is null || !HasOverviewAccess)return;
        var root=new DockPanel{Margin=new Thickness(14)};
        var note=new TextBlock{Text="Seit Beobachtungsbeginn · — = nicht verfügbar. "
            +"Tankphase: Zeitraum der gemessenen Tankzunahme, einschließlich möglicher Pausen. "
            +"Standzeit umfasst überlappende Arbeiten. Reifenwechsel und einzelne Reparaturzeiten "
            +"sind nicht aus dem Soll-Auftrag ableitbar.",
            Foreground=Brushes.Silver,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
        DockPanel.SetDock(note,Dock.Top);root.Children.Add(note);
        var grid=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,
            Background=Brushes.Transparent,Foreground=Brushes.White,
            RowBackground=new SolidColorBrush(Color.FromRgb(32,32,32)),
            AlternatingRowBackground=new SolidColorBrush(Color.FromRgb(40,40,40)),
            GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,
            RowStyle=(Style)Resources[typeof(DataGridRow)],
            CellStyle=(Style)Resources[typeof(DataGridCell)],
            ColumnHeaderStyle=(Style)Resources[typeof(DataGridColumnHeader)]};
        (string Header,string Path)[] columns=
        [("Besuch","Number"),("Runde","Lap"),("Einfahrt","EntryText"),("Ausfahrt","ExitText"),
        ("Boxengasse","LaneText"),("Standzeit","StationaryText"),("Getankt","FuelText"),
        ("Tankphase","FuelTimeText"),("Fahrerwechsel","DriverChange"),("Reifenwechsel","Tires"),
        ("Erfassung","Note")];
        foreach(var (header,path) in columns)grid.Columns.Add(new DataGridTextColumn
        {
            Header=header,
            Binding=new Binding(path),Width=DataGridLength.Auto
        });
        // Shows the stops in the reverse of the order Stops returns them.
        grid.ItemsSource=Enumerable.Reverse(_serviceHistory.Stops(row.Number));
        root.Children.Add(grid);
        var window=new Window{Owner=Window.GetWindow(this),Title="#"+row.Number+" · Boxenbesuche",Content=root,
            Width=1050,Height=520,MinWidth=520,MinHeight=260,Background=new SolidColorBrush(Color.FromRgb(20,20,20)),
            WindowStartupLocation=WindowStartupLocation.CenterOwner};
        // The session is captured so the tick can close the window once the view moves to another
        // session.
        var session=_sessionIdentity;
        var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        timer.Tick+=(_,_)=>
        {
            if(_sessionIdentity!=session)window.Close();
            else
            {
                // The pit flag comes from team data when present, else from the frame's OnPitRoad
                // array. ElementAtOrDefault yields null when the array is missing or the car index
                // is out of range.
                _teamCars.TryGetValue(row.Number,out var team);
                note.Text=ModuleLanguage.Text("Seit Beobachtungsbeginn · — = nicht verfügbar. "
                    +"Tankphase: Zeitraum der gemessenen Tankzunahme, einschließlich möglicher Pausen. "
                    +"Standzeit umfasst überlappende Arbeiten. Reifenwechsel und einzelne Reparaturzeiten "
                    +"sind nicht aus dem Soll-Auftrag ableitbar.")+"\n"
                    +_serviceHistory.BoundaryText(row.Number,team?.Lap,team?.LapPercent,
                        team?.InPit ?? _strategyFrame.OnPitRoad?.Cast<bool?>().ElementAtOrDefault(row.CarIdx));
            }
        };
        // Stopping the timer on close ends the once-per-second refresh of a window that is gone.
        window.Closed+=(_,_)=>timer.Stop();
        window.Show();timer.Start();
    }
    void InitializeFocusWidget()
    {
        // Detaches the existing elements from their current panels, because a WPF element can have
        // only one parent before it is added to the new layout.
        foreach(FrameworkElement element in new FrameworkElement[]{FocusTitle,FocusDriver,FocusPosition,FocusLast,
            FocusPace,FocusVisits,FocusPitTime,FocusState,PrivateFocusText,CameraStatusText})
            if(element.Parent is Panel panel)panel.Children.Remove(element);
        var content=new StackPanel();
        var header=new DockPanel{Margin=new Thickness(0,0,0,5)};
        _paceChoice=new LocalComboBox{Width=116,Height=28,ItemsSource=new[]
        {
            new PitwallChoice("3","Ø 3 Runden"),new PitwallChoice("5","Ø 5 Runden"),
            new PitwallChoice("10","Ø 10 Runden")
        },DisplayMemberPath="Label",SelectedValuePath="Id",ToolTip="Vollständig beobachtete Runden ohne Boxenbesuch. Bei weniger Runden wird der vorhandene Schnitt verwendet."};
        _paceChoice.Visibility=Visibility.Collapsed;
        header.Children.Add(new LocalTextBlock{Text="FAHRZEUGFOKUS",FontSize=11,
            VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Silver});
        _paceChoice.SelectionChanged+=(_,_)=>
        {
            // The guard stops ApplyFocusOptions' own setting of the value from being written back;
            // an unparsable choice falls back to 5 laps.
            if(_loadingStrategy)return;
            _layout.PaceLaps=int.TryParse(_paceChoice.SelectedValue as string,out var laps)?laps:5;
        };
        content.Children.Add(header);
        content.Children.Add(FocusTitle);content.Children.Add(FocusDriver);_focusFields["Driver"]=FocusDriver;
        // Group replaces `cells`, so each Field call lands in the most recently started group;
        // call order decides grouping.
        var cells=new WrapPanel();
        Group("FAHRZEUGDATEN");
        Field("Fuel",_focusFuel,"Aktueller Tankinhalt des Fahrzeugs.");Field("Speed",_focusSpeed);Field("Incidents",_focusIncidents);
        Field("TC",_focusTc);Field("ABS",_focusAbs);Field("BB",_focusBb);
        Group("RENNEN");
        Field("Position",FocusPosition);Field("Status",FocusState);Field("Laps",_focusLaps);
        var laptimes=new LocalButton
        {
            Content="Rundenzeiten öffnen",
            HorizontalAlignment=HorizontalAlignment.Left,
            Margin=new Thickness(0,0,0,4)
        };
        laptimes.Click+=(_,_)=>ModuleLaptimesWindow.Open(
            this,
            _sessionIdentity);
        Group(_raceControl?"BOXENGASSE":"BOXEN & REIFEN");
        Field("Visits",FocusVisits,"Seit Beobachtungsbeginn gezählte Boxeneinfahrten.");
        Field("PitTime",FocusPitTime,"Letzte bzw. laufende Boxengassen-Durchfahrt, nicht nur die Standzeit.");
        Field("Tires",_tireAge,"Runden seit dem manuell bestätigten Reifenwechsel. Keine automatische Erkennung; — bedeutet unbekannt.");
        _confirmTires=new LocalButton{Content="Reifenwechsel bestätigen",FontSize=10,Padding=new Thickness(4,3,4,3),
            Margin=new Thickness(0,4,0,0),ToolTip="Nur nach tatsächlich gewechselten Reifen bestätigen. Setzt den Rundenzähler dieses Fahrzeugs auf null."};
        _confirmTires.Click+=(_,_)=>
        {
            var row=_model.Rows.FirstOrDefault(r=>r.CarIdx==_focus);
            if(row is null)return;
            // Resets the tire age only when pit-stop progress is available for the car and the
            // model accepts the confirmation; only then is the focus repainted.
            if(PitwallPitstop.TryProgress(_strategyFrame,row.CarIdx,out var progress) && _model.ConfirmTires(row.CarIdx,progress))
                PaintFocusStrategy(row);
        };
        ((StackPanel)_focusFields["Tires"]).Children.Add(_confirmTires);
        var serviceHistory=new LocalButton
        {
            Content="Boxenbesuche öffnen",
            HorizontalAlignment=HorizontalAlignment.Left,
            Margin=new Thickness(0,4,0,8)
        };
        serviceHistory.Click+=(_,_)=>OpenStopHistory();
        content.Children.Add(serviceHistory);
        // In race-control mode the pit readback, adjustment, remote pit, calculator and fuel
        // sections are not built.
        if(!_raceControl)
        {
            content.Children.Add(CreatePitReadback());
            content.Children.Add(CreateCarAdjustmentControls());
            var remote=new StackPanel();
            AddRemotePitControls(remote);
            _remotePitExpander=new LocalExpander{Header="Boxeneinstellungen ändern",IsExpanded=false,Content=remote,
                Foreground=Brushes.White,Margin=new Thickness(0,6,0,0)};
            content.Children.Add(_remotePitExpander);
            _pitCalculatorExpander=new LocalExpander
            {
                Header="Pitstop-Rechner",IsExpanded=false,
                Content=CreatePitstopWidget(),Foreground=Brushes.White,
                Margin=new Thickness(0,6,0,0)
            };
            content.Children.Add(_pitCalculatorExpander);
            content.Children.Add(new LocalExpander
            {
                Header="Spritverbrauch & Reichweite",Content=_fuelCalculation,
                Foreground=Brushes.White,Margin=new Thickness(0,6,0,0)
            });
        }
        content.Children.Add(CameraStatusText);
        content.Children.Add(laptimes);
        FocusPanel.Padding=new Thickness(12);
        FocusPanel.Child=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        // Each group is a StackPanel whose child 1 is the WrapPanel; ApplyFocusOptions relies on
        // that layout.
        void Group(string text)
        {
            var stack=new StackPanel();
            var label=new LocalTextBlock{Text=text,FontSize=10,Foreground=Brushes.Silver,Margin=new Thickness(0,4,0,2)};
            cells=new WrapPanel();stack.Children.Add(label);stack.Children.Add(cells);content.Children.Add(stack);
            _focusGroups.Add(stack);
        }
        // Stores the wrapper panel rather than the value, so hiding a key hides its label and
        // value together.
        void Field(string key,TextBlock value,string? tip=null)
        {
            var label=new LocalTextBlock{Text=PitwallTrackState.FocusName(key),FontSize=10,Foreground=Brushes.Silver,Margin=new Thickness(0,0,7,1)};
            cells.Children.Add(new StackPanel{Width=104,Margin=new Thickness(0,0,8,7),Children={label,value},ToolTip=tip});
            _focusFields[key]=(FrameworkElement)cells.Children[^1];
        }
    }
    /// <summary>
    /// Sets the pace choice under `_loadingStrategy` so its change handler does not overwrite
    /// `_layout.PaceLaps`.
    /// </summary>
    void ApplyFocusOptions()
    {
        _loadingStrategy=true;_paceChoice.SelectedValue=_layout.PaceLaps.ToString();_loadingStrategy=false;
        foreach(var field in _focusFields)
        {
            var element=field.Value;
            // A field is hidden when the user hid it, or in race-control mode when TeamFocusField
            // returns true for its key. Fuel, Speed and Incidents also need shared focus data.
            bool hidden=(_raceControl && TeamFocusField(field.Key)) || _layout.HiddenFocusFields.Contains(field.Key);
            if(!hidden && field.Key is "Fuel" or "Speed" or "Incidents" && !_hasSharedFocus)hidden=true;
            element.Visibility=hidden ? Visibility.Collapsed : Visibility.Visible;
        }
        PrivateFocusText.Visibility=Visibility.Collapsed;
        // TC, ABS and BB are hidden when the focused car reports no value for them, even if the
        // user left them visible.
        foreach(var (key,value) in new (string,float?)[]
        {
            ("TC",_focusControls?.Tc),("ABS",_focusControls?.Abs),("BB",_focusControls?.BrakeBias)
        }) if(!value.HasValue)_focusFields[key].Visibility=Visibility.Collapsed;
        // Runs after all field rules, so a group whose fields are all collapsed, including its
        // heading, disappears.
        foreach(var group in _focusGroups)
        {
            var children=((WrapPanel)((StackPanel)group).Children[1]).Children.OfType<FrameworkElement>();
            group.Visibility=children.Any(c=>c.Visibility==Visibility.Visible)?Visibility.Visible:Visibility.Collapsed;
        }
    }
}
