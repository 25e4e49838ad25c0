/*
 * Builds the interactive parts of the broadcast workspace: actions on the selected incident during
 * review, a predicate that matches steward options against an incident's assignee, and a generated
 * editor for the selected widget. The editor works in order: AddSection opens an expander and
 * makes it the current `section`, then each Add* call appends a labeled input row to that section.
 * Every input writes through a setter delegate into `element`, `appearance` or `tower`, then calls
 * Changed (or, for sliders, renders directly and queues a save). Edits are rendered and saved only
 * while the edited element is still the owner's selected element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Calnevo.Localization;

namespace DalraTor
{
	public partial class BroadcastWorkspace : System.Windows.Controls.UserControl
	{
		// Vorfall-Prüfung: Notizen, Strafen und Aktionen auf den gewählten Vorfall
		private sealed partial class IncidentReviewScope
		{
			/// <summary>
			/// The note box is cleared only when AddInvestigationNoteAsync reports success, so text
			/// from a failed save stays in place for another try.
			/// </summary>
			internal async Task AddNoteAsync(IncidentItem i)
			{
				if (await workspace.AddInvestigationNoteAsync(i, note.Text))
					note.Clear();
			}

			/// <summary>
			/// Any answer other than Yes aborts before anything is sent; the text of the reason box
			/// goes along with the penalty.
			/// </summary>
			internal async Task SendPenaltyAsync(IncidentItem i)
			{
				if (MessageBox.Show($"#{i.CarNumber} · {i.Decision}\nJetzt an iRacing senden?", "Strafe", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					return;
				await workspace.ApplyPenaltyAsync(i, reason.Text);
			}

			/// <summary>
			/// `action` does the real work on the incident, while `demoAction` only returns a
			/// feedback string for the overview example. The checks run in order: selection, then
			/// membership in the current incident list, then mode.
			/// </summary>
			internal async Task RunOnSelectedAsync(Func<IncidentItem, Task> action, Func<IncidentItem, string> demoAction)
			{
				if (selected == null)
				{
					feedback.Text = "Vorfall auswählen";
					return;
				}
				// The selection is copied into a local, so everything after the await works on the
				// same incident even if `selected` changes meanwhile.
				IncidentItem item = selected;
				// An incident outside the current OperationsContext throws instead of returning
				// quietly, unlike a missing selection.
				if (!workspace.OperationsContext.Incidents.Contains(item))
					throw new InvalidOperationException("Vorfall gehört nicht zur aktuellen Ansicht.");
				// The overview example wins over the sample-data lock: in that mode the demo
				// delegate runs and `_demoRoomActive` is never checked. A null `demoAction` or a
				// null result falls back to the fixed message.
				if (workspace._overviewExample)
				{
					feedback.Text = demoAction?.Invoke(item) ?? "In der Demo nicht verfügbar.";
				}
				else
				{
					// With sample data active, nothing is executed and the caller gets an
					// exception.
					if (workspace._demoRoomActive)
						throw new InvalidOperationException("Beispieldaten: Vorgang gesperrt.");
					await action(item);
				}
				// These steps run after either branch but are skipped if `action` throws.
				// Refreshing the view makes sorting and filtering look at the changed incident
				// again.
				reviewDirty = false;
				workspace.OperationsContext.NotifyIncidentDetailsChanged(item);
				source.View.Refresh();
			}
		}

		/// <summary>
		/// Holds one incident so that steward options can be tested against its AssignedTo through
		/// StewardAssignmentPolicy.Matches.
		/// </summary>
		private sealed class StewardMatchScope
		{
			public IncidentItem item;

			/// <summary>
			/// This form dereferences `item` directly and needs a non-null item. The next form maps
			/// a null item or a null assignee to "" before matching.
			/// </summary>
			internal bool IsAssigned(StewardOption s)
				=> StewardAssignmentPolicy.Matches(item.AssignedTo, s.Name);

			internal bool IsAssignedOrUnset(StewardOption s)
				=> StewardAssignmentPolicy.Matches(item?.AssignedTo ?? "", s.Name);
		}

		// Widget-Detaileditor: Abschnitte, Eingabezeilen und Setter für Aussehen und Timing-Tower
		private sealed class WidgetEditorScope
		{
			/// <summary>
			/// `owner` supplies rendering, saving and the editor body. `section` is where new rows
			/// land. `appearance` and `tower` are the settings objects the setters write into.
			/// `orderBox`, `order` and `orderNames` support the column-order control.
			/// </summary>
			public BroadcastWorkspace owner;
			public StackPanel section;
			public BroadcastElement element;
			public BroadcastWidgetSettings appearance;
			public TimingTowerSettings tower;
			public LocalComboBox orderBox;
			public List<string> order;
			public Dictionary<string, string> orderNames;

			/// <summary>
			/// Each call adds a new expanded section to `_towerEditorBody` and redirects `section`
			/// to it. Any row added before the first call has no section to go into.
			/// </summary>
			internal void AddSection(string title)
			{
				StackPanel body = new StackPanel();
				owner._towerEditorBody.Children.Add(new LocalExpander { Header = title, Content = body, IsExpanded = true, Margin = new Thickness(0, 8, 0, 2) });
				section = body;
			}

			/// <summary>
			/// If another widget has been selected since this editor was built, an edit from it
			/// neither renders nor saves. Otherwise the element is rendered, the live output is
			/// rendered for the active scene, and the workspace is saved.
			/// </summary>
			internal void Changed()
			{
				if (element != owner._selectedElement) return;
				owner.RenderAndHook();
				owner.RenderLiveOutput(owner._state.ActiveScene);
				owner.SaveWorkspace(true);
			}

			internal void AddRow(string label, FrameworkElement input)
			{
				StackPanel row = new StackPanel { Margin = new Thickness(0, 3, 0, 5) };
				row.Children.Add(new LocalTextBlock { Text = label, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
				row.Children.Add(input);
				section.Children.Add(row);
			}

			/// <summary>
			/// Each choice is (stored value, display text); the stored value rides in the item's
			/// Tag. A value not in the list gives FindIndex −1, which Math.Max turns into 0, so the
			/// first choice is shown. The index is set before the handler is attached, so building
			/// the box does not call `set`.
			/// </summary>
			internal void AddChoice(string label, string value, (string, string)[] choices, Action<string> set)
			{
				LocalComboBox box = new LocalComboBox
				{
					ItemsSource = choices.Select(choice => new LocalComboBoxItem { Content = choice.Item2, Tag = choice.Item1 }).ToArray(),
					FontSize = 11
				};
				box.SelectedIndex = Math.Max(0, Array.FindIndex(choices, choice => choice.Item1 == value));
				box.SelectionChanged += (sender, e) =>
				{
					if (box.SelectedItem is ComboBoxItem item)
					{
						set((string)item.Tag);
						Changed();
					}
				};
				AddRow(label, box);
			}

			/// <summary>
			/// The value is committed on Click, that is only by user interaction. A null IsChecked
			/// is treated as false.
			/// </summary>
			internal void AddCheck(string label, bool value, Action<bool> set)
			{
				DockPanel row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
				LocalCheckBox box = new LocalCheckBox { Tag = label, IsChecked = value, Width = 23, HorizontalAlignment = HorizontalAlignment.Left };
				box.Click += (sender, e) =>
				{
					set(box.IsChecked.GetValueOrDefault());
					Changed();
				};
				DockPanel.SetDock(box, Dock.Left);
				row.Children.Add(box);
				row.Children.Add(new LocalTextBlock { Text = label, FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
				section.Children.Add(row);
			}

			/// <summary>
			/// The number is shown with at most two decimals in the current culture, e.g. 12.5
			/// becomes "12.5", and TryParse reads it back in the same culture. Input is committed
			/// on focus loss or Enter. Unparsable, non-finite or out-of-range text (bounds
			/// inclusive) leaves the setting unchanged and turns the border red; valid input clears
			/// the red border.
			/// </summary>
			internal void AddNumber(string label, double value, double min, double max, Action<double> set)
			{
				TextBox box = new TextBox { Text = value.ToString("0.##", CultureInfo.CurrentCulture), FontSize = 11 };
				void Commit()
				{
					if (double.TryParse(box.Text, out double parsed) && double.IsFinite(parsed) && parsed >= min && parsed <= max)
					{
						box.ClearValue(Border.BorderBrushProperty);
						set(parsed);
						Changed();
						return;
					}
					box.BorderBrush = Brushes.Red;
				}
				box.LostKeyboardFocus += (sender, e) => Commit();
				box.KeyDown += (sender, e) =>
				{
					if (e.Key == Key.Enter)
					{
						Commit();
						e.Handled = true;
					}
				};
				AddRow(label, box);
			}

			/// <summary>
			/// The text is parsed as a WPF color before `set` runs, so text that fails to parse
			/// lands in the catch, marks the border red and is not stored. Empty text skips the
			/// check, is stored as empty, and turns the swatch white.
			/// </summary>
			internal void AddColor(string label, string value, Action<string> set)
			{
				DockPanel row = new DockPanel();
				Button pick = new Button { Content = "●", Width = 27, Padding = new Thickness(2) };
				TextBox box = new TextBox { Text = value, FontSize = 10, ToolTip = "#AARRGGBB / #RRGGBB" };
				void Commit()
				{
					try
					{
						if (box.Text.Length > 0)
							_ = (Color)ColorConverter.ConvertFromString(box.Text);
						set(box.Text);
						box.ClearValue(Border.BorderBrushProperty);
						pick.Foreground = box.Text.Length > 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(box.Text)) : Brushes.White;
						Changed();
					}
					catch
					{
						box.BorderBrush = Brushes.Red;
					}
				}
				box.LostKeyboardFocus += (sender, e) => Commit();
				box.KeyDown += (sender, e) =>
				{
					if (e.Key == Key.Enter)
					{
						Commit();
						e.Handled = true;
					}
				};
				pick.Click += (sender, e) =>
				{
					ContextMenu menu = new ContextMenu();
					// The empty first entry is labeled "Preset" and clears the value through
					// Commit. The menu is rebuilt on every click of the swatch button.
					string[] presets = { "", "#FFFFFF", "#101010", "#CC24282B", "#FFD000", "#D72524", "#17425A", "#319C69", "#6D4ACF", "#00000000" };
					foreach (string hex in presets)
					{
						LocalMenuItem item = new LocalMenuItem { Header = hex.Length == 0 ? "Preset" : hex };
						item.Click += (itemSender, itemArgs) =>
						{
							box.Text = hex;
							Commit();
						};
						menu.Items.Add(item);
					}
					pick.ContextMenu = menu;
					menu.PlacementTarget = pick;
					menu.IsOpen = true;
				};
				DockPanel.SetDock(pick, Dock.Right);
				row.Children.Add(pick);
				row.Children.Add(box);
				AddRow(label, row);
			}

			/// <summary>
			/// The start value is clamped into [min, max], and a NaN or infinite value starts at
			/// `min`. Because Value is set in the initializer, before the handler is attached,
			/// building the slider stores nothing.
			/// </summary>
			internal void AddPercentSlider(string label, double value, double min, double max, Action<double> set)
			{
				StackPanel panel = new StackPanel();
				TextBlock number = new TextBlock { Text = value.ToString("0.0") + " %", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
				Slider slider = new Slider
				{
					Tag = label,
					Minimum = min,
					Maximum = max,
					Value = Math.Clamp(double.IsFinite(value) ? value : min, min, max),
					IsSnapToTickEnabled = false,
					SmallChange = 0.1,
					LargeChange = 5,
					IsMoveToPointEnabled = true
				};
				// ValueChanged fires continuously while dragging, so this handler renders directly
				// and queues the save instead of calling Changed, which would save at once. It
				// repeats Changed's guard against a stale element.
				slider.ValueChanged += (sender, e) =>
				{
					if (element != owner._selectedElement) return;
					set(slider.Value);
					number.Text = slider.Value.ToString("0.0") + " %";
					owner.RenderAndHook();
					owner.RenderLiveOutput(owner._state.ActiveScene);
					owner.QueueWidgetSave();
				};
				panel.Children.Add(slider);
				panel.Children.Add(number);
				AddRow(label, panel);
			}

			/// <summary>
			/// The slider value is a transparency percentage: 25 stores an opacity of 0.75 and 100
			/// stores 0.
			/// </summary>
			internal void SetOpacityPercent(double v) => appearance.Opacity = 1 - v / 100;
			internal void SetBackgroundOpacityPercent(double v) => appearance.BackgroundOpacity = 1 - v / 100;

			/// <summary>
			/// Position and size are held inside a 960×540 canvas by shrinking the other dimension.
			/// For example, SetX(900) with width 200 cuts the width to 60. Lower bounds rely on the
			/// min/max of the input that calls these setters.
			/// </summary>
			internal void SetX(double v)
			{
				element.X = v;
				element.Width = Math.Min(element.Width, 960 - v);
			}

			internal void SetY(double v)
			{
				element.Y = v;
				element.Height = Math.Min(element.Height, 540 - v);
			}

			/// <summary>
			/// Shrinks the position instead of the size: SetWidth(300) with X at 800 moves X to
			/// 660.
			/// </summary>
			internal void SetWidth(double v)
			{
				element.Width = v;
				element.X = Math.Min(element.X, 960 - v);
			}

			internal void SetHeight(double v)
			{
				element.Height = v;
				element.Y = Math.Min(element.Y, 540 - v);
			}

			/// <summary>
			/// A percentage becomes a factor: 150 stores 1.5.
			/// </summary>
			internal void SetFontScalePercent(double v) => appearance.FontScale = v / 100;
			internal void SetFontFamily(string v) => appearance.FontFamily = v;
			internal void SetFontStyle(string v) => appearance.FontStyle = v;
			internal void SetFontWeight(string v) => appearance.FontWeight = v;
			internal void SetTextAlignment(string v) => appearance.TextAlignment = v;

			/// <summary>
			/// Replaces the whole appearance of the element with defaults, then refreshes the tower
			/// editor.
			/// </summary>
			internal void ResetAppearance_Click(object sender, RoutedEventArgs e)
			{
				element.Appearance = new BroadcastWidgetSettings();
				Changed();
				owner.RefreshTowerEditor();
			}

			internal void SetShape(string v) => appearance.Shape = v;
			internal void SetSlant(double v) => appearance.Slant = v;
			internal void SetCornerRadius(double v) => appearance.CornerRadius = v;
			internal void SetPadding(double v) => appearance.Padding = v;
			internal void SetBorderWidth(double v) => appearance.BorderWidth = v;
			internal void SetHeaderHeight(double v) => appearance.HeaderHeight = v;
			internal void SetShowHeader(bool v) => appearance.ShowHeader = v;

			internal void ClearLogo_Click(object sender, RoutedEventArgs e)
			{
				appearance.LogoPath = "";
				Changed();
				owner.RefreshTowerEditor();
			}

			internal void SetLogoWidth(double v) => appearance.LogoWidth = v;

			/// <summary>
			/// An empty or null accent falls back to "#FF0000". `_updatingEditor` is raised only
			/// around the programmatic write into ElementAccentBox and lowered right after.
			/// </summary>
			internal void SetAccent(string v)
			{
				element.Accent = string.IsNullOrEmpty(v) ? "#FF0000" : v;
				owner._updatingEditor = true;
				owner.ElementAccentBox.Text = element.Accent;
				owner._updatingEditor = false;
			}

			internal void SetBackground(string v) => appearance.Background = v;
			internal void SetHeaderBackground(string v) => appearance.HeaderBackground = v;
			internal void SetHeaderColor(string v) => appearance.HeaderColor = v;
			internal void SetTextColor(string v) => appearance.TextColor = v;
			internal void SetDetailColor(string v) => appearance.DetailColor = v;
			internal void SetValueBackground(string v) => appearance.ValueBackground = v;
			internal void SetValueColor(string v) => appearance.ValueColor = v;
			internal void SetBorderColor(string v) => appearance.BorderColor = v;
			internal void SetUseCustomText(bool v) => appearance.UseCustomText = v;
			internal void SetShowMapCars(bool v) => appearance.ShowMapCars = v;
			internal void SetMapLabels(string v) => appearance.MapLabels = v;
			/// <summary>
			/// The cast truncates toward zero, so 12.9 stores 12.
			/// </summary>
			internal void SetMapMaxCars(double v) => appearance.MapMaxCars = (int)v;
			internal void SetMapMarkerSize(double v) => appearance.MapMarkerSize = v;
			internal void SetMapStrokeWidth(double v) => appearance.MapStrokeWidth = v;
			internal void SetImageFit(string v) => appearance.ImageFit = v;
			internal void SetShowMain(bool v) => appearance.ShowMain = v;
			internal void SetShowDetail(bool v) => appearance.ShowDetail = v;
			internal void SetShowValue(bool v) => appearance.ShowValue = v;
			internal void SetNameMode(string v) => appearance.NameMode = v;
			internal void SetShowNumber(bool v) => appearance.ShowNumber = v;
			internal void SetShowClass(bool v) => appearance.ShowClass = v;
			internal void SetShowLap(bool v) => appearance.ShowLap = v;
			/// <summary>
			/// Writes the same UseCustomText flag as SetUseCustomText.
			/// </summary>
			internal void SetDriverUseCustomText(bool v) => appearance.UseCustomText = v;

			internal void SelectTowerLogo_Click(object sender, RoutedEventArgs e) => owner.SelectTowerLogo();

			internal void ClearTowerLogo_Click(object sender, RoutedEventArgs e)
			{
				tower.LogoPath = "";
				Changed();
				owner.RefreshTowerEditor();
			}

			internal void SetTowerShape(string v) => tower.Shape = v;
			internal void SetTowerNameMode(string v) => tower.NameMode = v;
			internal void SetTowerGapMode(string v) => tower.GapMode = v;
			/// <summary>
			/// Truncating cast, as with MapMaxCars.
			/// </summary>
			internal void SetTowerMaxRows(double v) => tower.MaxRows = (int)v;
			internal void SetTowerRowHeight(double v) => tower.RowHeight = v;
			internal void SetTowerRowSpacing(double v) => tower.RowSpacing = v;
			internal void SetTowerFontSize(double v) => tower.FontSize = v;
			internal void SetTowerSlant(double v) => tower.Slant = v;
			internal void SetTowerCornerRadius(double v) => tower.CornerRadius = v;
			internal void SetTowerLogoHeight(double v) => tower.LogoHeight = v;
			internal void SetTowerNameWidth(double v) => tower.NameWidth = v;
			internal void SetTowerNumberWidth(double v) => tower.NumberWidth = v;
			internal void SetTowerGapWidth(double v) => tower.GapWidth = v;

			/// <summary>
			/// Rebuilds the items from `order` in its current sequence. Every key in `order` must
			/// exist in `orderNames`, or the indexer throws.
			/// </summary>
			internal void RefreshColumnOrder(int selected)
			{
				orderBox.ItemsSource = order.Select(k => new LocalComboBoxItem { Content = orderNames[k], Tag = k }).ToArray();
				orderBox.SelectedIndex = selected;
			}

			internal void SetTowerShowHeader(bool v) => tower.ShowHeader = v;
			internal void SetTowerShowClock(bool v) => tower.ShowClock = v;
			internal void SetTowerShowPosition(bool v) => tower.ShowPosition = v;
			internal void SetTowerShowNumber(bool v) => tower.ShowNumber = v;
			internal void SetTowerShowName(bool v) => tower.ShowName = v;
			internal void SetTowerShowBadge(bool v) => tower.ShowBadge = v;
			internal void SetTowerShowGap(bool v) => tower.ShowGap = v;
			internal void SetTowerShowClass(bool v) => tower.ShowClass = v;
			internal void SetTowerShowLastLap(bool v) => tower.ShowLastLap = v;
			internal void SetTowerShowBestLap(bool v) => tower.ShowBestLap = v;
			internal void SetTowerShowPit(bool v) => tower.ShowPit = v;
			internal void SetTowerClassColors(bool v) => tower.ClassColors = v;
			internal void SetTowerAccent(string v) => tower.Accent = v;
			internal void SetTowerBackground(string v) => tower.Background = v;
			internal void SetTowerNameBackground(string v) => tower.NameBackground = v;
			internal void SetTowerTextColor(string v) => tower.TextColor = v;
			internal void SetTowerNumberBackground(string v) => tower.NumberBackground = v;
			internal void SetTowerNumberColor(string v) => tower.NumberColor = v;
			internal void SetTowerGapBackground(string v) => tower.GapBackground = v;
			internal void SetTowerGapColor(string v) => tower.GapColor = v;

			internal void ResetTower_Click(object sender, RoutedEventArgs e)
			{
				element.Tower = new TimingTowerSettings();
				Changed();
				owner.RefreshTowerEditor();
			}

			// Spaltenreihenfolge: gewählten Eintrag um delta verschieben
			internal RoutedEventHandler MoveColumn(int delta) => (sender, e) =>
			{
				int index = orderBox.SelectedIndex;
				int target = index + delta;
				if (index < 0 || target < 0 || target >= order.Count) return;
				(order[index], order[target]) = (order[target], order[index]);
				// A copy goes into the tower settings, so the tower does not hold the editor's
				// working list. The moved entry is selected again afterwards.
				tower.ColumnOrder = order.ToList();
				RefreshColumnOrder(target);
				Changed();
			};

			// Widget in der Szene nach vorne/hinten verschieben
			internal RoutedEventHandler MoveElement(int direction) => (sender, e) =>
			{
				ObservableCollection<BroadcastElement> elements = owner._state.ActiveScene?.Elements;
				if (elements == null) return;
				int index = elements.IndexOf(element);
				int target = index + direction;
				if (index < 0 || target < 0 || target >= elements.Count) return;
				elements.Move(index, target);
				Changed();
			};

			/// <summary>
			/// Forwards to the owner's image browser, with `logoButton` as the sender and fresh
			/// event args.
			/// </summary>
			internal RoutedEventHandler BrowseLogo(LocalButton logoButton)
				=> (sender, e) => owner.BrowseBroadcastImage_Click(logoButton, new RoutedEventArgs());

			/// <summary>
			/// Any text is accepted without validation and committed on focus loss or Enter. Enter
			/// is marked handled after the commit.
			/// </summary>
			internal void HookValueText(TextBox valueText)
			{
				void Commit()
				{
					appearance.ValueText = valueText.Text;
					Changed();
				}
				valueText.LostKeyboardFocus += (sender, e) => Commit();
				valueText.KeyDown += (sender, e) =>
				{
					if (e.Key == Key.Enter)
					{
						Commit();
						e.Handled = true;
					}
				};
			}
		}
	}
}
