/*
 * Handles the editable widget canvas of the pitwall view, plus the pit readback, the relative
 * table and the remote pit inputs. A drag begins in BeginWidgetDrag, which stores the pointer,
 * scroll and placement state in the _drag fields. DragWidgetFromPointer and DragWidget turn
 * pointer movement into a new placement measured from that stored start. SetWidgetPlacement writes
 * the placement into the immutable _layout record and reapplies it, and EndWidgetDrag either keeps
 * it or restores the start, then flushes the save. The position editor converts between its text
 * boxes and the same placements, and the relative rows are built once and repainted in place.
 */
using Calnevo.Localization;
using DalraTor.Module;
using BridaLor.Pitwall;
using BridaLor.Vision.Telemetry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace BridaLor.Views {
    public partial class PitwallModuleView : UserControl {
        /// <summary>
        /// Nullable flags show as "Ein", "Aus" or "—" when unknown. Only the tyre cells pass
        /// through ModuleLanguage.Text. An empty _pitActual means the readback cells have not been
        /// built, so nothing is painted. A null settings object hides the grid and shows the
        /// unavailable notice. The values 1, 2, 4, 8, 16 and 64 are single bits passed to Flag, and
        /// Margin is always shown as "—".
        /// </summary>
        void PaintPitReadback(){string State(bool?value)=>value is{}actual?actual?"Ein":"Aus":"—";string Tire(int flag)=>ModuleLanguage.Text(State(_focusPitSettings?.Flag(flag)));if(_pitActual.Count==0)return;var live=_focusPitSettings;_pitReadbackGrid.Visibility=live==null?Visibility.Collapsed:Visibility.Visible;_pitReadbackUnavailable.Visibility=live==null?Visibility.Visible:Visibility.Collapsed;_pitActual["Fuel"].Text=live?.FuelLitres is{}fuel?fuel.ToString("0.0")+" L":"—";_pitActual["Refuel"].Text=State(live?.Flag(16));_pitActual["Front"].Text=Tire(1)+" / "+Tire(2);_pitActual["Rear"].Text=Tire(4)+" / "+Tire(8);_pitActual["Repair"].Text=State(live?.Flag(64));_pitActual["Auto"].Text=State(live?.AutoFuelEnabled);_pitActual["Active"].Text=State(live?.AutoFuelActive);_pitActual["Margin"].Text="—";}
        /// <summary>
        /// Only works in edit mode. It records the pointer position, the scroll offsets, the canvas
        /// size and the card's start placement, so later moves are measured from a fixed origin.
        /// Z-index 5 keeps the dragged card above the others, and the position chooser switches to
        /// this widget.
        /// </summary>
        void BeginWidgetDrag(string key,string mode){if(!_editing)return;var card=_widgetHosts[key];_dragWidget=key;_dragMode=mode;_dragPointerOrigin=Mouse.GetPosition(WorkspacePanel);_dragScrollOrigin=new Point(WorkspacePanel.HorizontalOffset,WorkspacePanel.VerticalOffset);_dragCanvasExtent=new Size(_widgetCanvas.Width,_widgetCanvas.Height);_dragStart=new PitwallWidgetPlacement(Canvas.GetLeft(card),Canvas.GetTop(card),card.Width,card.Height);Panel.SetZIndex(card,5);if(_positionChoice!=null)_positionChoice.SelectedValue=key;if(Keyboard.FocusedElement is TextBox)Keyboard.ClearFocus();}
        /// <summary>
        /// The offset adds pointer travel to scroll travel, so content that scrolls under a still
        /// pointer still moves the card. Example: the pointer moves 30 px right while the panel
        /// scrolls 100 px right, giving dx = 30 + 100 = 130.
        /// </summary>
        void DragWidgetFromPointer(string key,string mode){var pointer=Mouse.GetPosition(WorkspacePanel);DragWidget(key,pointer.X-_dragPointerOrigin.X+WorkspacePanel.HorizontalOffset-_dragScrollOrigin.X,pointer.Y-_dragPointerOrigin.Y+WorkspacePanel.VerticalOffset-_dragScrollOrigin.Y,mode);}
        /// <summary>
        /// Offsets are always taken from _dragStart, not added to the last position, so repeated
        /// pointer events do not pile up. Without a matching active drag, the offsets go to
        /// ChangeWidget as relative steps; the axis that the mode keeps fixed is zeroed, and the
        /// last argument says whether this is a resize. Snapping uses only the other visible cards
        /// and is skipped while Control is held. After snapping, the fixed axis is restored.
        /// Example: start 100,50 at 200×120, mode Width, dx 30 gives 230×120 even if the snap
        /// changed the height.
        /// </summary>
        void DragWidget(string key,double dx,double dy,string mode){if(!_editing||!double.IsFinite(dx)||!double.IsFinite(dy))return;if(_dragWidget!=key||_dragStart==null){ChangeWidget(key,mode=="Height"?0:dx,mode=="Width"?0:dy,mode!="Move");return;}var s=_dragStart;var p=mode=="Move"?s with{X=s.X+dx,Y=s.Y+dy}:s with{Width=s.Width+(mode=="Height"?0:dx),Height=s.Height+(mode=="Width"?0:dy)};if(_layout.SnapWidgets&&!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))p=PitwallLayoutTools.Snap(p,_widgetHosts.Where(q=>q.Key!=key&&q.Value.Visibility==Visibility.Visible).Select(q=>new PitwallWidgetPlacement(Canvas.GetLeft(q.Value),Canvas.GetTop(q.Value),q.Value.Width,q.Value.Height)),mode!="Move");if(mode=="Width")p=p with{Height=s.Height};if(mode=="Height")p=p with{Width=s.Width};SetWidgetPlacement(key,p);}
        /// <summary>
        /// A cancel restores the start placement only if this widget is the one being dragged. The
        /// drag fields are cleared before the canvas extent is updated, the layout save is flushed
        /// and the inputs are refreshed.
        /// </summary>
        void EndWidgetDrag(string key,bool canceled){if(canceled&&_dragWidget==key&&_dragStart!=null)SetWidgetPlacement(key,_dragStart);Panel.SetZIndex(_widgetHosts[key],0);_dragWidget=null;_dragStart=null;_dragCanvasExtent=null;UpdateCanvasExtent();FlushLayoutSave(false);RefreshPositionInputs();}
        /// <summary>
        /// Starts from a copy of the saved placements. Any hosted widget missing from the layout is
        /// filled in from its current canvas geometry, so the new layout covers every host. The
        /// target widget is stored through Normalize, and the status text shows the normalized
        /// values rounded to whole pixels. Unknown keys and calls outside edit mode are ignored.
        /// </summary>
        void SetWidgetPlacement(string key,PitwallWidgetPlacement place){if(!_editing||!_widgetHosts.ContainsKey(key))return;var widgets=new Dictionary<string,PitwallWidgetPlacement>(_layout.Widgets);foreach(var pair in _widgetHosts)if(!widgets.ContainsKey(pair.Key))widgets[pair.Key]=new PitwallWidgetPlacement(Canvas.GetLeft(pair.Value),Canvas.GetTop(pair.Value),pair.Value.Width,pair.Value.Height);widgets[key]=place.Normalize(key);_layout=_layout with{Widgets=widgets};ApplyWidgetLayout();QueueLayoutSave();if(_positionMessage!=null)_positionMessage.Text=WidgetNames[key]+" · "+widgets[key].X.ToString("0")+", "+widgets[key].Y.ToString("0")+" · "+widgets[key].Width.ToString("0")+" × "+widgets[key].Height.ToString("0");}
        /// <summary>
        /// Fills the four boxes in the same order as the values array (left, top, width, height),
        /// with up to two decimals in the current culture. Example: 12.5 shows as "12,5" under a
        /// German culture.
        /// </summary>
        void RefreshPositionInputs(){if(_positionChoice?.SelectedValue is not string key||!_widgetHosts.TryGetValue(key,out var card))return;var values=new[]{Canvas.GetLeft(card),Canvas.GetTop(card),card.Width,card.Height};int index=0;foreach(var name in new[]{"X","Y","Breite","Höhe"})_positionInputs[name].Text=values[index++].ToString("0.##",System.Globalization.CultureInfo.CurrentCulture);}
        /// <summary>
        /// A comma is turned into a dot before invariant parsing, so "12,5" written by
        /// RefreshPositionInputs reads back as 12.5. Parsing stops at the first bad box; that box
        /// turns orange-red, while earlier boxes have already been reset to grey. Zero is accepted,
        /// but negative and non-finite values are rejected. The refresh afterwards shows the
        /// normalized result.
        /// </summary>
        void ApplyPositionInputs(){if(!_editing||_positionChoice?.SelectedValue is not string key)return;var numbers=new List<double>();foreach(var name in new[]{"X","Y","Breite","Höhe"}){var input=_positionInputs[name];if(!double.TryParse(input.Text.Replace(',', '.'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var value)||!double.IsFinite(value)||value<0){input.BorderBrush=Brushes.OrangeRed;_positionMessage.Text="Bitte gültige positive Werte eingeben.";return;}input.BorderBrush=Brushes.Gray;numbers.Add(value);}SetWidgetPlacement(key,new PitwallWidgetPlacement(numbers[0],numbers[1],numbers[2],numbers[3]));RefreshPositionInputs();FlushLayoutSave(false);}
        /// <summary>
        /// Clearing _positionInputs first lets a rebuild replace the old boxes. The snap checkbox
        /// only changes the layout flag and queues a save. Enter in any box applies all four
        /// values. "Widget anzeigen" scrolls so the card sits 40 px below the top and 20 px from
        /// the left edge, clamped at zero. "Map" is selected last, after the boxes exist, so the
        /// refresh that the selection change triggers can fill them.
        /// </summary>
        void BuildPositionEditor(Panel parent){var stack=new StackPanel();_positionInputs.Clear();var snap=new LocalCheckBox{Content="Am Raster und an Widget-Kanten einrasten",IsChecked=_layout.SnapWidgets,Foreground=Foreground,Margin=new Thickness(0,8,0,8),ToolTip="8-px-Raster. Umschalt beim Ziehen hält die Position frei."};snap.Click+=delegate{_layout=_layout with{SnapWidgets=snap.IsChecked==true};QueueLayoutSave();};stack.Children.Add(snap);_positionChoice=new LocalComboBox{ItemsSource=WidgetNames.Select(p=>new PitwallChoice(p.Key,p.Value)).ToArray(),SelectedValuePath=nameof(PitwallChoice.Id),DisplayMemberPath=nameof(PitwallChoice.Label),Height=32};_positionChoice.SelectionChanged+=delegate{RefreshPositionInputs();};stack.Children.Add(_positionChoice);var numericGrid=new UniformGrid{Columns=2,Margin=new Thickness(0,5,0,5)};foreach(var label in new[]{"X","Y","Breite","Höhe"}){var item=new StackPanel{Margin=new Thickness(0,3,8,3)};item.Children.Add(new LocalTextBlock{Text=label,FontSize=11});var box=new TextBox{Background=Brushes.Transparent,Foreground=Foreground,BorderBrush=Brushes.Gray,Padding=new Thickness(6),MaxLength=10};box.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){ApplyPositionInputs();e.Handled=true;}};item.Children.Add(box);_positionInputs[label]=box;numericGrid.Children.Add(item);}stack.Children.Add(numericGrid);_positionMessage=new LocalTextBlock{FontSize=10,TextWrapping=TextWrapping.Wrap};stack.Children.Add(_positionMessage);var actions=new WrapPanel();var apply=new LocalButton{Content="Übernehmen",Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,5,5,5)};apply.Click+=delegate{ApplyPositionInputs();};actions.Children.Add(apply);var center=new LocalButton{Content="Widget anzeigen",Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,5,0,5)};center.Click+=delegate{if(_positionChoice.SelectedValue is not string key)return;var card=_widgetHosts[key];WorkspacePanel.ScrollToVerticalOffset(Math.Max(0,Canvas.GetTop(card)-40));WorkspacePanel.ScrollToHorizontalOffset(Math.Max(0,Canvas.GetLeft(card)-20));};actions.Children.Add(center);stack.Children.Add(actions);_positionChoice.SelectedValue="Map";parent.Children.Add(new LocalExpander{Header="Position & Größe genau einstellen",Content=stack,Foreground=Foreground,Margin=new Thickness(0,8,0,8)});}
        /// <summary>
        /// Builds seven fixed rows with columns of 58 px for the number, a star column for the name
        /// and class, and 90 px for the gap. Each row's controls are stored in _relativeRows and
        /// _relativeClasses, so PaintRelative updates text and colours without rebuilding. The 3 px
        /// left border later carries the class colour.
        /// </summary>
        FrameworkElement CreateRelativeWidget(){var stack=new StackPanel();stack.Children.Add(_relativeHeader);stack.Children.Add(new LocalTextBlock{Text="Zum ausgewählten Fahrzeug · berechnete Streckenabstände",FontSize=10,Foreground=Brushes.Silver,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,10)});for(int i=0;i<7;i++){var grid=new Grid{Margin=new Thickness(6,5,6,5)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(58)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(90)});var number=new TextBlock{Foreground=Brushes.White,FontSize=13};var name=new TextBlock{Foreground=Brushes.White,FontSize=13,TextTrimming=TextTrimming.CharacterEllipsis};var gap=new TextBlock{Foreground=Brushes.White,FontSize=13,TextAlignment=TextAlignment.Right};Grid.SetColumn(name,1);Grid.SetColumn(gap,2);var driverStack=new StackPanel();driverStack.Children.Add(name);var classText=new TextBlock{FontSize=10,Foreground=Brushes.Silver};driverStack.Children.Add(classText);_relativeClasses[i]=classText;Grid.SetColumn(driverStack,1);grid.Children.Add(number);grid.Children.Add(driverStack);grid.Children.Add(gap);var border=new Border{Child=grid,CornerRadius=new CornerRadius(3),BorderThickness=new Thickness(3,0,0,0),Margin=new Thickness(0,0,0,2)};stack.Children.Add(border);_relativeRows[i]=(border,number,name,gap);}var border2=new Border{Style=(Style)Resources["Card"]};border2.Child=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};return border2;}
        /// <summary>
        /// With no row, car index -1 is passed to Capture. Rows beyond the snapshot's entry count
        /// are collapsed. The class colour comes from the layout's override for the driver's class,
        /// else from the model row's colour, else #777777. The lap difference is added only when it
        /// is non-zero, e.g. " · +1 L". Names are blue when the lap difference is negative and
        /// orange when positive. Gaps show with three decimals and a sign, e.g. -0.25 becomes
        /// "-0.250". A car on pit road shows "PIT" instead, and the reference car and team cars get
        /// fixed fills.
        /// </summary>
        void PaintRelative(PitwallRow?row){var snap=_relative.Capture(_strategySession,_strategyFrame,row?.CarIdx??-1,DateTime.UtcNow);_relativeHeader.Text="RELATIVE"+(row==null?"":" · #"+row.Number+" · "+row.Driver);for(int i=0;i<7;i++){var rowControls=_relativeRows[i];if(rowControls.border==null)continue;var entry=snap.Entries.ElementAtOrDefault(i);rowControls.border.Visibility=entry==null?Visibility.Collapsed:Visibility.Visible;if(entry==null)continue;rowControls.number.Text="#"+entry.CarNumber;rowControls.name.Text=entry.FullDriverName;var related=_model.Rows.FirstOrDefault(r=>r.CarIdx==entry.CarIdx);var classColor=_strategySession.Drivers.TryGetValue(entry.CarIdx,out var driver)&&_layout.ClassColors.TryGetValue(driver.CarClassId,out var layoutClassColor)?layoutClassColor:related?.Color??"#777777";rowControls.border.BorderBrush=(SolidColorBrush)new BrushConverter().ConvertFromString(classColor)!;_relativeClasses[i].Text="P"+(related?.ClassPosition??"—")+" · "+entry.CarClassName+(entry.LapDifference==0?"":" · "+entry.LapDifference.ToString("+0;-0")+ " L");_relativeClasses[i].Foreground=rowControls.border.BorderBrush;rowControls.name.Foreground=entry.IsReference||entry.LapDifference==0?Brushes.White:entry.LapDifference<0?Brushes.LightSkyBlue:Brushes.Orange;rowControls.border.ToolTip=ModuleLanguage.Text(entry.LapDifference<0?"Überrundetes Fahrzeug":entry.LapDifference>0?"Fahrzeug mit Rundenvorsprung":"Gleiche Runde");rowControls.name.ToolTip=entry.FullDriverName+" · "+entry.CarClassName;rowControls.gap.Text=entry.IsReference?"—":double.IsFinite(entry.GapSeconds)?entry.GapSeconds.ToString("+0.000;-0.000;0.000"): "—";if(entry.IsOnPitRoad)rowControls.gap.Text="PIT";rowControls.border.Background=entry.IsReference?new SolidColorBrush(Color.FromRgb(69,48,57)):_teamCars.ContainsKey(entry.CarNumber)?new SolidColorBrush(Color.FromRgb(41,53,45)):Brushes.Transparent;}}
        /// <summary>
        /// Editing the fuel box or changing either selector repaints through PaintRemotePit. Each
        /// call adds these handlers again to the same shared controls.
        /// </summary>
        void AddRemotePitControls(StackPanel panel){panel.Children.Add(new LocalTextBlock{Text="GEPLANTE ÄNDERUNGEN",FontSize=10,Foreground=Brushes.Silver,Margin=new Thickness(0,6,0,6)});panel.Children.Add(new LocalTextBlock{Text="NACHTANKEN · L",FontSize=10,Foreground=Brushes.Silver});_remoteFuel.HorizontalAlignment=HorizontalAlignment.Left;AutomationProperties.SetName(_remoteFuel,"Nachtankmenge für Fahrer");_remoteFuel.TextChanged+=delegate{PaintRemotePit();};_remoteTires.SelectionChanged+=delegate{PaintRemotePit();};panel.Children.Add(_remoteFuel);panel.Children.Add(_remoteTires);_remoteRepair.SelectionChanged+=delegate{PaintRemotePit();};panel.Children.Add(_remoteRepair);_sendRemotePit=new LocalButton{Content="Boxeneinstellungen an Fahrer senden",Margin=new Thickness(0,12,0,4),HorizontalAlignment=HorizontalAlignment.Left};_sendRemotePit.Click+=SendRemotePit_Click;_remotePitStatus=new LocalTextBlock{FontSize=11,Foreground=Brushes.Silver,TextWrapping=TextWrapping.Wrap};panel.Children.Add(_sendRemotePit);panel.Children.Add(_remotePitStatus);}
    }
}
