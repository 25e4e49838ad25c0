/*
 * Builds the whole Vision settings page from code in three steps that InitializeComponent runs in
 * order. ConnectLayoutEvents attaches handlers to the controls, which already exist as fields.
 * ConfigureLayoutControls gives them texts, selector items, slider ranges, a switch style and list
 * templates. BuildLayoutRoot then places them in a tree with a top bar, a three-column main area
 * and a bottom bar, and that tree becomes Content. Named controls are internal fields so other
 * parts of the class can reach them by name, while containers and several buttons are locals. A
 * handful of static helpers do the panel plumbing, and each element must end up with exactly one
 * parent.
 */
namespace BridaLor.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public partial class VisionView : UserControl
    {
        /// <summary>
        /// Starts false with each instance. Only InitializeComponent reads or sets it.
        /// </summary>
        private bool contentLoaded;

        /// <summary>
        /// Field initializers run before any constructor body, so every named control already
        /// exists when InitializeComponent wires, configures and places it.
        /// </summary>
        internal CheckBox ObsEnabledCheckBox = new CheckBox();
        internal Button ObsCopyUrlButton = new Button();
        internal CheckBox VisionEnabledCheckBox = new CheckBox();
        internal ScrollViewer WidgetEditorScrollViewer = new ScrollViewer();
        internal Border RelativeWidgetCard = new Border();
        /// <summary>
        /// The widget toggles are ToggleButtons, not CheckBoxes, whatever their names say.
        /// WireToggle takes the common ToggleButton base, so both kinds share it.
        /// ConfigureLayoutControls gives these nine toggles the VisionWidgetSwitchStyle.
        /// </summary>
        internal ToggleButton RelativeCheckBox = new ToggleButton();
        internal Border StandingsWidgetCard = new Border();
        internal ToggleButton StandingsCheckBox = new ToggleButton();
        internal Border TrackMapWidgetCard = new Border();
        /// <summary>
        /// The TrackMap, Fuel and Weather cards carry a separate text line. Their toggles get empty
        /// content in ConfigureLayoutControls, so this text is the only wording on those cards.
        /// </summary>
        internal TextBlock TrackMapWidgetCardText = new TextBlock();
        internal ToggleButton TrackMapCheckBox = new ToggleButton();
        internal Border FuelWidgetCard = new Border();
        internal TextBlock FuelWidgetCardText = new TextBlock();
        internal ToggleButton FuelCheckBox = new ToggleButton();
        internal Border DeltaBarWidgetCard = new Border();
        internal ToggleButton DeltaBarCheckBox = new ToggleButton();
        internal Border WeatherWidgetCard = new Border();
        internal TextBlock WeatherWidgetCardText = new TextBlock();
        internal ToggleButton WeatherCheckBox = new ToggleButton();
        internal Border IncidentBarWidgetCard = new Border();
        internal ToggleButton IncidentBarCheckBox = new ToggleButton();
        internal Border RejoinHelperWidgetCard = new Border();
        internal ToggleButton RejoinHelperCheckBox = new ToggleButton();
        internal Border StreamChatWidgetCard = new Border();
        internal ToggleButton StreamChatCheckBox = new ToggleButton();
        /// <summary>
        /// Sits below the nine widget cards in the editor column. No children are added to it here.
        /// </summary>
        internal StackPanel DriverWidgetNavigation = new StackPanel();
        /// <summary>
        /// Its items show German labels and carry Eco, Balanced or Smooth in Tag. Adding them
        /// selects none.
        /// </summary>
        internal ComboBox PerformanceModeComboBox = new ComboBox();
        internal TextBlock PerformanceHintText = new TextBlock();

        internal TextBlock PreviewTitleText = new TextBlock();
        internal Grid CompactPreviewWidgets = new Grid();
        /// <summary>
        /// It is the first child of CompactPreviewWidgets, so it draws beneath every other preview
        /// card. Its only content is PreviewUnavailableText.
        /// </summary>
        internal Border DriverWidgetPreviewCard = new Border();
        internal TextBlock PreviewUnavailableText = new TextBlock();

        internal Border RelativePreviewCard = new Border();
        internal Grid RelativePreviewHeader = new Grid();
        internal TextBlock RelativePreviewConnectionText = new TextBlock();
        internal Border RelativePreviewClassBar1 = new Border();
        internal TextBlock RelativePreviewDriver1Text = new TextBlock();
        internal Border RelativePreviewClassBar2 = new Border();
        internal TextBlock RelativePreviewDriver2Text = new TextBlock();
        internal TextBlock PreviewDriverNameText = new TextBlock();
        internal Border RelativePreviewClassBar4 = new Border();
        internal TextBlock RelativePreviewDriver4Text = new TextBlock();
        internal Border RelativePreviewClassBar5 = new Border();
        internal TextBlock RelativePreviewDriver5Text = new TextBlock();
        internal Border RelativePreviewFooter = new Border();
        internal TextBlock RelativePreviewFooterText = new TextBlock();

        internal Border StandingsPreviewCard = new Border();
        internal Grid StandingsPreviewHeader = new Grid();
        internal TextBlock StandingsPreviewSeriesText = new TextBlock();
        internal TextBlock StandingsPreviewConnectionText = new TextBlock();
        internal TextBlock StandingsPreviewAverageHeaderText = new TextBlock();
        internal TextBlock StandingsPreviewDriver1Text = new TextBlock();
        internal TextBlock StandingsPreviewDriver2Text = new TextBlock();
        internal TextBlock StandingsPreviewDriver3Text = new TextBlock();
        internal Border StandingsPreviewFooter = new Border();
        internal TextBlock StandingsPreviewFooterText = new TextBlock();

        internal Border FuelPreviewCard = new Border();
        internal Grid FuelPreviewHeader = new Grid();
        internal TextBlock FuelPreviewConnectionText = new TextBlock();
        internal ItemsControl FuelPreviewItemsControl = new ItemsControl();
        internal Grid FuelPreviewBarPanel = new Grid();
        internal Border FuelPreviewBarTrack = new Border();
        internal Border FuelPreviewBarFill = new Border();
        internal Border FuelPreviewWarningPanel = new Border();
        internal TextBlock FuelPreviewWarningText = new TextBlock();
        internal Border FuelPreviewFooter = new Border();
        internal TextBlock FuelPreviewFooterText = new TextBlock();

        internal Border DeltaPreviewCard = new Border();
        /// <summary>
        /// The delta header and footer get no children in this part. They only frame the value text
        /// and the improvement bar in the card's stack.
        /// </summary>
        internal Grid DeltaPreviewHeader = new Grid();
        internal TextBlock DeltaPreviewValueText = new TextBlock();
        internal Border DeltaPreviewImprovementBar = new Border();
        internal Border DeltaPreviewFooter = new Border();

        internal Border TrackMapPreviewCard = new Border();
        internal RowDefinition TrackMapPreviewHeaderRow = new RowDefinition();
        internal RowDefinition TrackMapPreviewFooterRow = new RowDefinition();
        internal Grid TrackMapPreviewHeader = new Grid();
        internal Viewbox TrackMapPreviewViewbox = new Viewbox();
        internal RotateTransform TrackMapPreviewRotateTransform = new RotateTransform();
        internal System.Windows.Shapes.Path TrackMapPreviewShadowPath = new System.Windows.Shapes.Path();
        internal System.Windows.Shapes.Path TrackMapPreviewTrackPath = new System.Windows.Shapes.Path();
        internal System.Windows.Shapes.Path TrackMapPreviewPitPath = new System.Windows.Shapes.Path();
        internal Line TrackMapPreviewStartFinishLine = new Line();
        internal Canvas TrackMapPreviewTurnNumbersLayer = new Canvas();
        internal Border TrackMapPreviewTurn1 = new Border();
        internal Border TrackMapPreviewTurn2 = new Border();
        internal Border TrackMapPreviewTurn3 = new Border();
        internal Border TrackMapPreviewTurn4 = new Border();
        internal Border TrackMapPreviewPlayerMarker = new Border();
        internal Border TrackMapPreviewOtherMarker1 = new Border();
        internal Border TrackMapPreviewOtherMarker2 = new Border();
        internal Border TrackMapPreviewOtherMarker3 = new Border();
        internal Border TrackMapPreviewFooter = new Border();

        internal Border WeatherPreviewCard = new Border();
        internal Grid WeatherPreviewHeader = new Grid();
        internal TextBlock WeatherPreviewConnectionText = new TextBlock();
        internal ItemsControl WeatherPreviewItemsControl = new ItemsControl();
        internal Border WeatherPreviewFooter = new Border();
        internal TextBlock WeatherPreviewFooterText = new TextBlock();

        internal Border TemperaturePreviewCard = new Border();
        internal Grid TemperaturePreviewHeader = new Grid();
        internal TextBlock TemperaturePreviewTitleText = new TextBlock();
        internal TextBlock TemperaturePreviewContextText = new TextBlock();
        internal TextBlock TemperaturePreviewValueText = new TextBlock();

        /// <summary>
        /// These two cards get no child here. They enter CompactPreviewWidgets as bare borders.
        /// </summary>
        internal Border IncidentBarPreviewCard = new Border();
        internal Border RejoinHelperPreviewCard = new Border();

        internal Border StreamChatPreviewCard = new Border();
        /// <summary>
        /// The chat preview header is a Border with no child set here. The message stack sits below
        /// it.
        /// </summary>
        internal Border StreamChatPreviewHeader = new Border();
        internal StackPanel StreamChatPreviewMessages = new StackPanel();

        /// <summary>
        /// Shares GeneralSetting_Changed with AnimationsCheckBox. It sits under the preview grid,
        /// not in the settings column.
        /// </summary>
        internal CheckBox SnapToGridCheckBox = new CheckBox();
        internal Button EditPositionsButton = new Button();

        /// <summary>
        /// Returned by BuildWidgetSettings and wrapped in the settings column's ScrollViewer. Its
        /// children have fixed positions, so inserting an element before an option panel moves that
        /// panel's index.
        /// </summary>
        internal StackPanel WidgetSettingsRoot = new StackPanel();
        internal TextBlock SelectedDesignWidgetText = new TextBlock();
        internal ToggleButton SelectedWidgetEnabledToggle = new ToggleButton();
        internal StackPanel DriverWidgetOptions = new StackPanel();

        /// <summary>
        /// Each design colour is a trio: a button whose content becomes the swatch Border, the
        /// swatch itself, and a text box for a typed value. CreateColorEditor joins the button and
        /// text box into one row.
        /// </summary>
        internal Button AccentColorButton = new Button();
        internal Border AccentColorSwatch = new Border();
        internal TextBox AccentColorTextBox = new TextBox();
        /// <summary>
        /// Holds the 23 palette buttons. This part never sets IsOpen, so the popup starts closed.
        /// </summary>
        internal Popup AccentColorPopup = new Popup();
        internal Button TextColorButton = new Button();
        internal Border TextColorSwatch = new Border();
        internal TextBox TextColorTextBox = new TextBox();
        internal Button MutedTextColorButton = new Button();
        internal Border MutedTextColorSwatch = new Border();
        internal TextBox MutedTextColorTextBox = new TextBox();
        internal Button BackgroundColorButton = new Button();
        internal Border BackgroundColorSwatch = new Border();
        internal TextBox BackgroundColorTextBox = new TextBox();
        internal Button HeaderBackgroundColorButton = new Button();
        internal Border HeaderBackgroundColorSwatch = new Border();
        internal TextBox HeaderBackgroundColorTextBox = new TextBox();
        internal Button FooterBackgroundColorButton = new Button();
        internal Border FooterBackgroundColorSwatch = new Border();
        internal TextBox FooterBackgroundColorTextBox = new TextBox();

        internal ComboBox FontFamilyComboBox = new ComboBox();
        internal TextBlock FontScaleValueText = new TextBlock();
        /// <summary>
        /// Ranges are set in ConfigureLayoutControls. The two font scale sliders run from 50 to
        /// 200, opacity from 10 to 100, corner radius from 0 to 30 and row height from 20 to 80.
        /// Each value text sits beside its caption in a row above its slider.
        /// </summary>
        internal Slider FontScaleSlider = new Slider();
        internal TextBlock OpacityValueText = new TextBlock();
        internal Slider OpacitySlider = new Slider();
        internal TextBlock CornerRadiusValueText = new TextBlock();
        internal Slider CornerRadiusSlider = new Slider();
        internal TextBlock SecondaryFontScaleValueText = new TextBlock();
        internal Slider SecondaryFontScaleSlider = new Slider();
        internal TextBlock RowHeightValueText = new TextBlock();
        internal Slider RowHeightSlider = new Slider();

        /// <summary>
        /// Three of these raise RelativeContent_Changed, while AnimationsCheckBox raises
        /// GeneralSetting_Changed, even though all four sit together in the settings column.
        /// </summary>
        internal CheckBox ShowHeaderCheckBox = new CheckBox();
        internal CheckBox ShowCarNumberCheckBox = new CheckBox();
        internal CheckBox ShowLicenseCheckBox = new CheckBox();
        internal CheckBox AnimationsCheckBox = new CheckBox();

        internal StackPanel SessionInfoOptionsPanel = new StackPanel();
        /// <summary>
        /// The header and footer lists share one move-up and one move-down handler. Their row
        /// templates differ only in the Tag on the arrow buttons, Header or Footer.
        /// </summary>
        internal ItemsControl HeaderInfoItemsControl = new ItemsControl();
        internal ItemsControl FooterInfoItemsControl = new ItemsControl();

        internal StackPanel DriverTableOptionsPanel = new StackPanel();
        internal CheckBox ShowPositionColumnCheckBox = new CheckBox();
        internal CheckBox ShowTableCarNumberColumnCheckBox = new CheckBox();
        internal CheckBox ShowGapColumnCheckBox = new CheckBox();
        internal CheckBox ShowCountryFlagCheckBox = new CheckBox();
        internal CheckBox ShowCarModelCheckBox = new CheckBox();
        internal CheckBox ShowSafetyRatingCheckBox = new CheckBox();
        internal CheckBox ShowPenaltyStatusCheckBox = new CheckBox();
        internal CheckBox ShowIRatingColumnCheckBox = new CheckBox();
        /// <summary>
        /// A WrapPanel, so the three lap-column toggles flow side by side and wrap when the column
        /// is too narrow.
        /// </summary>
        internal WrapPanel StandingsColumnOptionsPanel = new WrapPanel();
        internal CheckBox ShowFastestColumnCheckBox = new CheckBox();
        internal CheckBox ShowLastColumnCheckBox = new CheckBox();
        internal CheckBox ShowAverageLapColumnCheckBox = new CheckBox();
        /// <summary>
        /// The column order list. Its rows show only a label and arrow buttons whose Tag is Table.
        /// </summary>
        internal ItemsControl TableColumnOrderItemsControl = new ItemsControl();

        internal StackPanel IRatingOptionsPanel = new StackPanel();
        internal CheckBox ShowFullIRatingCheckBox = new CheckBox();
        internal CheckBox WhiteIRatingBackgroundCheckBox = new CheckBox();
        internal CheckBox ShowIRatingGainCheckBox = new CheckBox();

        internal StackPanel StandingsNameSourcePanel = new StackPanel();
        internal ComboBox StandingsNameSourceComboBox = new ComboBox();
        internal CheckBox ShowFullDriverNamesCheckBox = new CheckBox();
        internal CheckBox AlternatingRowsCheckBox = new CheckBox();
        internal ComboBox AlternatingRowColorComboBox = new ComboBox();
        internal Slider AlternatingRowOpacitySlider = new Slider();

        /// <summary>
        /// Width sliders hold pixel sizes. For example, the driver column runs from 80 to 500, the
        /// country column from 16 to 80 and the car logo size from 12 to 80.
        /// </summary>
        internal Slider StandingsPositionWidthSlider = new Slider();
        internal Slider StandingsCarWidthSlider = new Slider();
        internal Slider StandingsDriverWidthSlider = new Slider();
        internal Slider TableCountryWidthSlider = new Slider();
        internal Slider TableCarLogoWidthSlider = new Slider();
        internal Slider TableCarLogoSizeSlider = new Slider();
        internal Slider TableSafetyRatingWidthSlider = new Slider();
        internal Slider TablePenaltyWidthSlider = new Slider();
        internal Slider StandingsIRatingWidthSlider = new Slider();
        internal Slider IRatingGainWidthSlider = new Slider();
        internal StackPanel StandingsLapColumnWidthOptionsPanel = new StackPanel();
        internal Slider StandingsFastestWidthSlider = new Slider();
        internal Slider StandingsLastWidthSlider = new Slider();
        internal Slider StandingsAverageLapWidthSlider = new Slider();
        internal Slider StandingsGapWidthSlider = new Slider();

        internal StackPanel DeltaOptionsPanel = new StackPanel();
        internal CheckBox DeltaTransparentCheckBox = new CheckBox();
        internal CheckBox DeltaShowLapTimesCheckBox = new CheckBox();
        internal Button DeltaPositiveColorButton = new Button();
        internal Border DeltaPositiveColorSwatch = new Border();
        internal TextBox DeltaPositiveColorTextBox = new TextBox();
        internal Button DeltaNegativeColorButton = new Button();
        internal Border DeltaNegativeColorSwatch = new Border();
        internal TextBox DeltaNegativeColorTextBox = new TextBox();

        internal StackPanel TrackMapOptionsPanel = new StackPanel();
        internal CheckBox MapTransparentCheckBox = new CheckBox();
        /// <summary>
        /// Map rotation runs from 0 to 360, both marker sizes from 8 to 60, track width from 2 to
        /// 20 and turn label size from 8 to 48.
        /// </summary>
        internal Slider MapRotationSlider = new Slider();
        internal ComboBox MapPlayerColorComboBox = new ComboBox();
        internal Slider MapPlayerSizeSlider = new Slider();
        internal ComboBox MapOtherColorComboBox = new ComboBox();
        internal Slider MapOtherSizeSlider = new Slider();
        internal Slider MapTrackWidthSlider = new Slider();
        internal CheckBox MapShowTurnNumbersCheckBox = new CheckBox();
        internal CheckBox MapTurnNumberBackgroundCheckBox = new CheckBox();
        internal Slider MapTurnLabelSizeSlider = new Slider();
        internal CheckBox MapShowPitLaneCheckBox = new CheckBox();
        internal CheckBox MapShowStartFinishCheckBox = new CheckBox();

        internal StackPanel TimingPrecisionOptionsPanel = new StackPanel();
        /// <summary>
        /// All four precision selectors offer 0, 1, 2 or 3, with the same digit as text in Tag.
        /// </summary>
        internal ComboBox TimingDecimalPlacesComboBox = new ComboBox();
        internal StackPanel StandingsLapPrecisionPanel = new StackPanel();
        internal ComboBox FastestLapDecimalPlacesComboBox = new ComboBox();
        internal ComboBox LastLapDecimalPlacesComboBox = new ComboBox();
        internal ComboBox AverageLapDecimalPlacesComboBox = new ComboBox();

        internal StackPanel RelativeClassOptionsPanel = new StackPanel();
        internal CheckBox RelativeOtherClassColorCheckBox = new CheckBox();
        internal ComboBox RelativeOtherClassColorComboBox = new ComboBox();
        internal ComboBox RelativeOtherClass2ColorComboBox = new ComboBox();

        internal StackPanel StandingsLayoutOptionsPanel = new StackPanel();
        internal CheckBox StandingsTransparentCheckBox = new CheckBox();
        internal ComboBox StandingsVisibleRowsComboBox = new ComboBox();
        internal CheckBox StandingsMulticlassCheckBox = new CheckBox();
        internal ComboBox StandingsClassColor1ComboBox = new ComboBox();
        internal ComboBox StandingsClassColor2ComboBox = new ComboBox();
        internal ComboBox StandingsClassColor3ComboBox = new ComboBox();
        internal ComboBox StandingsClassColor4ComboBox = new ComboBox();
        internal ComboBox StandingsClassColor5ComboBox = new ComboBox();
        internal ComboBox StandingsClassColor6ComboBox = new ComboBox();
        internal CheckBox StandingsFocusedLayoutCheckBox = new CheckBox();
        /// <summary>
        /// Offers 1, 2 or 3, each kept as text in Tag.
        /// </summary>
        internal ComboBox StandingsTopCountComboBox = new ComboBox();
        internal ComboBox StandingsAheadComboBox = new ComboBox();
        internal ComboBox StandingsBehindComboBox = new ComboBox();
        internal ComboBox StandingsAverageLapWindowComboBox = new ComboBox();

        internal StackPanel FuelOptionsPanel = new StackPanel();
        internal CheckBox FuelVerticalLayoutCheckBox = new CheckBox();
        internal ItemsControl FuelMetricItemsControl = new ItemsControl();
        internal CheckBox ShowFuelLevelBarCheckBox = new CheckBox();
        internal TextBox FuelLevelBarColorTextBox = new TextBox();
        internal Slider FuelLevelBarHeightSlider = new Slider();
        internal TextBlock FuelLevelBarHeightValueText = new TextBlock();
        internal CheckBox FuelWarningByPercentCheckBox = new CheckBox();
        /// <summary>
        /// The percent slider runs from 1 to 50 and the laps slider from 0.5 to 10. Snapping is not
        /// turned on for them here, so fractional values are possible.
        /// </summary>
        internal Slider FuelWarningPercentSlider = new Slider();
        internal TextBlock FuelWarningPercentValueText = new TextBlock();
        internal CheckBox FuelWarningByLapsCheckBox = new CheckBox();
        internal Slider FuelWarningLapsSlider = new Slider();
        internal TextBlock FuelWarningLapsValueText = new TextBlock();
        internal TextBox FuelWarningColorTextBox = new TextBox();
        internal TextBox FuelWarningMessageTextBox = new TextBox();

        internal StackPanel WeatherOptionsPanel = new StackPanel();
        internal CheckBox WeatherVerticalLayoutCheckBox = new CheckBox();
        internal ItemsControl WeatherMetricItemsControl = new ItemsControl();
        internal CheckBox WeatherWindArrowCheckBox = new CheckBox();

        internal StackPanel StreamChatOptionsPanel = new StackPanel();
        /// <summary>
        /// Items carry Twitch, YouTube or Both in Tag.
        /// </summary>
        internal ComboBox ChatPlatformComboBox = new ComboBox();
        internal TextBlock StreamChatConnectionStatusText = new TextBlock();
        internal TextBox TwitchChannelTextBox = new TextBox();
        internal TextBox YouTubeChannelTextBox = new TextBox();
        internal TextBox YouTubeVideoTextBox = new TextBox();
        internal TextBox YouTubeApiKeyTextBox = new TextBox();
        internal Button YouTubeApiKeyTestButton = new Button();
        internal TextBlock YouTubeApiStatusText = new TextBlock();
        /// <summary>
        /// Maximum messages runs from 5 to 200 and message spacing from 0 to 30.
        /// </summary>
        internal Slider ChatMaximumMessagesSlider = new Slider();
        internal Slider ChatMessageSpacingSlider = new Slider();
        internal CheckBox ChatShowTimestampCheckBox = new CheckBox();
        internal CheckBox ChatShowPlatformCheckBox = new CheckBox();
        internal CheckBox ChatShowBadgesCheckBox = new CheckBox();
        internal CheckBox ChatAuthorColorsCheckBox = new CheckBox();
        internal CheckBox ChatHideCommandsCheckBox = new CheckBox();
        internal CheckBox ChatClearOnControlExitCheckBox = new CheckBox();

        /// <summary>
        /// Both sit in the bottom bar next to the reset and save buttons. No handler is attached to
        /// the profile name box here.
        /// </summary>
        internal TextBox ProfileNameTextBox = new TextBox();
        internal TextBlock SaveStatusText = new TextBlock();

        /// <summary>
        /// Builds the view in code and only once. The flag is set before any work is done, so a
        /// second call returns at once. Without it, every handler would be attached twice and every
        /// named element would be handed to a second parent.
        /// </summary>
        public void InitializeComponent()
        {
            if (this.contentLoaded) return;
            this.contentLoaded = true;

            this.ConnectLayoutEvents();
            this.ConfigureLayoutControls();
            this.Content = this.BuildLayoutRoot();
        }

        /// <summary>
        /// Attaches every handler that does not depend on layout. Several methods are shared across
        /// many controls: TableOption_Changed, StandingsLayout_Changed, TrackMapOption_Changed and
        /// others receive Checked, Unchecked, SelectionChanged and ValueChanged alike. Each shared
        /// method must therefore accept the base RoutedEventArgs and use the sender when it needs
        /// to know which control fired.
        /// </summary>
        private void ConnectLayoutEvents()
        {
            // The OBS and Vision switches in the top bar each have their own handler. The copy
            // button reacts only to Click.
            WireToggle(this.ObsEnabledCheckBox, this.ObsEnabled_Changed);
            this.ObsCopyUrlButton.Click += this.ObsButton_Click;
            WireToggle(this.VisionEnabledCheckBox, this.VisionEnabled_Changed);

            // Every widget card in the editor column uses the same click handler. The handler has
            // to tell the cards apart by the sender, so adding a card here is enough to make it
            // selectable.
            foreach (var card in new[]
            {
                this.RelativeWidgetCard,
                this.StandingsWidgetCard,
                this.TrackMapWidgetCard,
                this.FuelWidgetCard,
                this.DeltaBarWidgetCard,
                this.WeatherWidgetCard,
                this.IncidentBarWidgetCard,
                this.RejoinHelperWidgetCard,
                this.StreamChatWidgetCard,
            })
            {
                // A Border has no Click event, so each card reacts to the raw left-button press
                // instead.
                card.MouseLeftButtonDown += this.WidgetCard_MouseLeftButtonDown;
            }

            // The enable toggles share one handler, the same way the cards share theirs. Both
            // lists name the widgets in the same order.
            foreach (var toggle in new[]
            {
                this.RelativeCheckBox,
                this.StandingsCheckBox,
                this.TrackMapCheckBox,
                this.FuelCheckBox,
                this.DeltaBarCheckBox,
                this.WeatherCheckBox,
                this.IncidentBarCheckBox,
                this.RejoinHelperCheckBox,
                this.StreamChatCheckBox,
            })
            {
                // Checked and Unchecked both reach WidgetToggle_Changed. The plain RoutedEventArgs
                // carry no new state, so that state can only come from the toggle that is the
                // sender.
                WireToggle(toggle, this.WidgetToggle_Changed);
            }

            // Fires when the selection changes. The chosen mode is in the selected item's Tag.
            this.PerformanceModeComboBox.SelectionChanged += this.PerformanceMode_Changed;
            // Shares GeneralSetting_Changed with AnimationsCheckBox, which is wired further down,
            // so one handler serves two unrelated switches.
            WireToggle(this.SnapToGridCheckBox, this.GeneralSetting_Changed);
            this.EditPositionsButton.Click += this.EditPositionsButton_Click;
            // A separate switch for whichever widget is selected, apart from the nine card
            // toggles. It has its own handler.
            WireToggle(this.SelectedWidgetEnabledToggle, this.SelectedWidgetEnabledToggle_Changed);

            // Each colour has three ways in: a button that opens a picker, focus leaving the text
            // box, and a key press in the text box. Committing on LostFocus means typed text does
            // not apply while it is still half-entered.
            this.AccentColorButton.Click += this.AccentColorButton_Click;
            this.AccentColorTextBox.LostFocus += this.AccentColor_Changed;
            // KeyDown is a second way to commit, alongside LostFocus. Each of the six design
            // colours has its own KeyDown handler.
            this.AccentColorTextBox.KeyDown += this.AccentColor_KeyDown;
            this.TextColorButton.Click += this.TextColorButton_Click;
            this.TextColorTextBox.LostFocus += this.TextColor_Changed;
            this.TextColorTextBox.KeyDown += this.TextColor_KeyDown;
            this.MutedTextColorButton.Click += this.MutedTextColorButton_Click;
            this.MutedTextColorTextBox.LostFocus += this.MutedTextColor_Changed;
            this.MutedTextColorTextBox.KeyDown += this.MutedTextColor_KeyDown;
            this.BackgroundColorButton.Click += this.BackgroundColorButton_Click;
            this.BackgroundColorTextBox.LostFocus += this.BackgroundColor_Changed;
            this.BackgroundColorTextBox.KeyDown += this.BackgroundColor_KeyDown;
            this.HeaderBackgroundColorButton.Click += this.HeaderBackgroundColorButton_Click;
            this.HeaderBackgroundColorTextBox.LostFocus += this.HeaderBackgroundColor_Changed;
            this.HeaderBackgroundColorTextBox.KeyDown += this.HeaderBackgroundColor_KeyDown;
            this.FooterBackgroundColorButton.Click += this.FooterBackgroundColorButton_Click;
            this.FooterBackgroundColorTextBox.LostFocus += this.FooterBackgroundColor_Changed;
            this.FooterBackgroundColorTextBox.KeyDown += this.FooterBackgroundColor_KeyDown;

            this.FontFamilyComboBox.SelectionChanged += this.FontFamily_Changed;
            // All five look sliders share StyleSlider_Changed. ValueChanged fires on every value
            // step while dragging, so the handler runs many times during one drag.
            this.FontScaleSlider.ValueChanged += this.StyleSlider_Changed;
            this.OpacitySlider.ValueChanged += this.StyleSlider_Changed;
            this.CornerRadiusSlider.ValueChanged += this.StyleSlider_Changed;
            this.SecondaryFontScaleSlider.ValueChanged += this.StyleSlider_Changed;
            this.RowHeightSlider.ValueChanged += this.StyleSlider_Changed;

            // These three raise RelativeContent_Changed, the same handler as the precision and
            // class-colour selectors further down.
            WireToggle(this.ShowHeaderCheckBox, this.RelativeContent_Changed);
            WireToggle(this.ShowCarNumberCheckBox, this.RelativeContent_Changed);
            WireToggle(this.ShowLicenseCheckBox, this.RelativeContent_Changed);
            WireToggle(this.AnimationsCheckBox, this.GeneralSetting_Changed);

            // Column and name options for the driver table. All of them go through WireToggle, so
            // they fire on both check and uncheck.
            foreach (var tableOption in new[]
            {
                this.ShowPositionColumnCheckBox,
                this.ShowTableCarNumberColumnCheckBox,
                this.ShowGapColumnCheckBox,
                this.ShowCountryFlagCheckBox,
                this.ShowCarModelCheckBox,
                this.ShowSafetyRatingCheckBox,
                this.ShowPenaltyStatusCheckBox,
                this.ShowIRatingColumnCheckBox,
                this.ShowFastestColumnCheckBox,
                this.ShowLastColumnCheckBox,
                this.ShowAverageLapColumnCheckBox,
                this.ShowFullIRatingCheckBox,
                this.WhiteIRatingBackgroundCheckBox,
                this.ShowIRatingGainCheckBox,
                this.ShowFullDriverNamesCheckBox,
                this.AlternatingRowsCheckBox,
            })
            {
                // Sixteen check boxes share TableOption_Changed, including the iRating, name and
                // alternating-row options and not only the columns.
                WireToggle(tableOption, this.TableOption_Changed);
            }

            // These selectors and the opacity slider share the table handler with the check boxes
            // above, which is why that handler takes the base event args.
            this.StandingsNameSourceComboBox.SelectionChanged += this.TableOption_Changed;
            this.AlternatingRowColorComboBox.SelectionChanged += this.TableOption_Changed;
            // The alternating-row opacity runs from 0 to 100 and raises TableOption_Changed on
            // every step.
            this.AlternatingRowOpacitySlider.ValueChanged += this.TableOption_Changed;

            // Each column width slider raises StandingsLayout_Changed on every value step, not
            // only when the drag ends.
            foreach (var widthSlider in new[]
            {
                this.StandingsPositionWidthSlider,
                this.StandingsCarWidthSlider,
                this.StandingsDriverWidthSlider,
                this.TableCountryWidthSlider,
                this.TableCarLogoWidthSlider,
                this.TableCarLogoSizeSlider,
                this.TableSafetyRatingWidthSlider,
                this.TablePenaltyWidthSlider,
                this.StandingsIRatingWidthSlider,
                this.IRatingGainWidthSlider,
                this.StandingsFastestWidthSlider,
                this.StandingsLastWidthSlider,
                this.StandingsAverageLapWidthSlider,
                this.StandingsGapWidthSlider,
            })
            {
                // Fourteen sliders share the standings layout handler, from the position column up
                // to the gap column.
                widthSlider.ValueChanged += this.StandingsLayout_Changed;
            }

            WireToggle(this.DeltaTransparentCheckBox, this.DeltaOption_Changed);
            WireToggle(this.DeltaShowLapTimesCheckBox, this.DeltaOption_Changed);
            this.DeltaPositiveColorButton.Click += this.DeltaPositiveColorButton_Click;
            // The two delta colour boxes commit only on LostFocus. Unlike the six design colours,
            // they have no KeyDown handler.
            this.DeltaPositiveColorTextBox.LostFocus += this.DeltaPositiveColor_Changed;
            this.DeltaNegativeColorButton.Click += this.DeltaNegativeColorButton_Click;
            this.DeltaNegativeColorTextBox.LostFocus += this.DeltaNegativeColor_Changed;

            WireToggle(this.MapTransparentCheckBox, this.TrackMapOption_Changed);
            // Map sliders raise TrackMapOption_Changed on every step. A drag of the rotation from
            // 0 to 90 runs it once for each value change along the way.
            this.MapRotationSlider.ValueChanged += this.TrackMapOption_Changed;
            this.MapPlayerColorComboBox.SelectionChanged += this.TrackMapOption_Changed;
            this.MapPlayerSizeSlider.ValueChanged += this.TrackMapOption_Changed;
            this.MapOtherColorComboBox.SelectionChanged += this.TrackMapOption_Changed;
            this.MapOtherSizeSlider.ValueChanged += this.TrackMapOption_Changed;
            this.MapTrackWidthSlider.ValueChanged += this.TrackMapOption_Changed;
            WireToggle(this.MapShowTurnNumbersCheckBox, this.TrackMapOption_Changed);
            WireToggle(this.MapTurnNumberBackgroundCheckBox, this.TrackMapOption_Changed);
            this.MapTurnLabelSizeSlider.ValueChanged += this.TrackMapOption_Changed;
            WireToggle(this.MapShowPitLaneCheckBox, this.TrackMapOption_Changed);
            WireToggle(this.MapShowStartFinishCheckBox, this.TrackMapOption_Changed);

            // The decimal-place selectors for timing and for the fastest, last and average lap all
            // raise RelativeContent_Changed.
            this.TimingDecimalPlacesComboBox.SelectionChanged += this.RelativeContent_Changed;
            this.FastestLapDecimalPlacesComboBox.SelectionChanged += this.RelativeContent_Changed;
            this.LastLapDecimalPlacesComboBox.SelectionChanged += this.RelativeContent_Changed;
            this.AverageLapDecimalPlacesComboBox.SelectionChanged += this.RelativeContent_Changed;

            // Other-class colouring for the relative view also goes to RelativeContent_Changed,
            // like the header, car number and licence checks.
            WireToggle(this.RelativeOtherClassColorCheckBox, this.RelativeContent_Changed);
            this.RelativeOtherClassColorComboBox.SelectionChanged += this.RelativeContent_Changed;
            this.RelativeOtherClass2ColorComboBox.SelectionChanged += this.RelativeContent_Changed;

            // The transparent and focused-layout check boxes share StandingsLayout_Changed with
            // the width sliders above.
            WireToggle(this.StandingsTransparentCheckBox, this.StandingsLayout_Changed);
            WireToggle(this.StandingsFocusedLayoutCheckBox, this.StandingsLayout_Changed);
            foreach (var layoutComboBox in new[]
            {
                this.StandingsVisibleRowsComboBox,
                this.StandingsClassColor1ComboBox,
                this.StandingsClassColor2ComboBox,
                this.StandingsClassColor3ComboBox,
                this.StandingsClassColor4ComboBox,
                this.StandingsClassColor5ComboBox,
                this.StandingsClassColor6ComboBox,
                this.StandingsTopCountComboBox,
                this.StandingsAheadComboBox,
                this.StandingsBehindComboBox,
                this.StandingsAverageLapWindowComboBox,
            })
            {
                // Eleven selectors feed StandingsLayout_Changed, including the six class colours
                // and the focused-layout counts.
                layoutComboBox.SelectionChanged += this.StandingsLayout_Changed;
            }

            // Both the fuel and weather layout toggles go to MetricField_Changed, so that handler
            // cannot assume which widget changed.
            WireToggle(this.FuelVerticalLayoutCheckBox, this.MetricField_Changed);
            WireToggle(this.ShowFuelLevelBarCheckBox, this.MetricField_Changed);
            // The bar colour box commits on LostFocus through FuelWarningOption_Changed, the same
            // handler as the warning colour and message boxes.
            this.FuelLevelBarColorTextBox.LostFocus += this.FuelWarningOption_Changed;
            // The fuel bar height and both warning threshold sliders raise
            // StandingsLayout_Changed, so that handler serves fuel sliders as well as standings
            // controls.
            this.FuelLevelBarHeightSlider.ValueChanged += this.StandingsLayout_Changed;
            WireToggle(this.FuelWarningByPercentCheckBox, this.MetricField_Changed);
            this.FuelWarningPercentSlider.ValueChanged += this.StandingsLayout_Changed;
            WireToggle(this.FuelWarningByLapsCheckBox, this.MetricField_Changed);
            this.FuelWarningLapsSlider.ValueChanged += this.StandingsLayout_Changed;
            this.FuelWarningColorTextBox.LostFocus += this.FuelWarningOption_Changed;
            this.FuelWarningMessageTextBox.LostFocus += this.FuelWarningOption_Changed;

            WireToggle(this.WeatherVerticalLayoutCheckBox, this.MetricField_Changed);
            // The wind arrow is the only weather option with a handler of its own,
            // WeatherOption_Changed.
            WireToggle(this.WeatherWindArrowCheckBox, this.WeatherOption_Changed);

            // The platform selector and the six chat check boxes share StreamChatOption_Changed.
            this.ChatPlatformComboBox.SelectionChanged += this.StreamChatOption_Changed;
            // TextChanged fires on every keystroke, including while a channel name or key is only
            // partly typed.
            this.TwitchChannelTextBox.TextChanged += this.StreamChatText_Changed;
            this.YouTubeChannelTextBox.TextChanged += this.StreamChatText_Changed;
            this.YouTubeVideoTextBox.TextChanged += this.StreamChatText_Changed;
            this.YouTubeApiKeyTextBox.TextChanged += this.StreamChatText_Changed;
            // Testing the key is a click action of its own, separate from the text handler.
            this.YouTubeApiKeyTestButton.Click += this.YouTubeApiKeyTestButton_Click;
            // Both chat sliders share StreamChatSlider_Changed, which is not the option handler.
            this.ChatMaximumMessagesSlider.ValueChanged += this.StreamChatSlider_Changed;
            this.ChatMessageSpacingSlider.ValueChanged += this.StreamChatSlider_Changed;
            WireToggle(this.ChatShowTimestampCheckBox, this.StreamChatOption_Changed);
            WireToggle(this.ChatShowPlatformCheckBox, this.StreamChatOption_Changed);
            WireToggle(this.ChatShowBadgesCheckBox, this.StreamChatOption_Changed);
            WireToggle(this.ChatAuthorColorsCheckBox, this.StreamChatOption_Changed);
            WireToggle(this.ChatHideCommandsCheckBox, this.StreamChatOption_Changed);
            WireToggle(this.ChatClearOnControlExitCheckBox, this.StreamChatOption_Changed);
        }

        /// <summary>
        /// Root layout with three rows: an auto-height top bar, a star-height main area and an
        /// auto-height bottom bar. The main area fills whatever height the two bars leave over.
        /// </summary>
        private UIElement BuildLayoutRoot()
        {
            // CreateRow makes the top bar a horizontal StackPanel, so its three controls take
            // their natural widths from left to right.
            var topBar = CreateRow(this.ObsEnabledCheckBox, this.ObsCopyUrlButton, this.VisionEnabledCheckBox);

            var editorColumn = this.BuildWidgetEditorColumn();
            var previewColumn = this.BuildPreviewColumn();
            // The settings stack gets a new ScrollViewer here. The editor column's ScrollViewer is
            // the WidgetEditorScrollViewer field instead.
            var settingsColumn = new ScrollViewer { Content = this.BuildWidgetSettings() };

            // Three columns: the editor and settings columns size to their content, and the
            // preview column takes the remaining width.
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A ColumnDefinition without a Width defaults to one star, and that default is what
            // gives the preview column the rest of the width.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(editorColumn, 0);
            Grid.SetColumn(previewColumn, 1);
            Grid.SetColumn(settingsColumn, 2);
            // Children in separate Grid columns do not overlap, so the order they are added here
            // does not affect drawing.
            AddChildren(mainGrid, editorColumn, previewColumn, settingsColumn);

            // The reset and save buttons are locals rather than fields. They can only be reached
            // through their click handlers, never from other code in this class.
            var resetButton = new Button { Content = "Zurücksetzen" };
            // Unlike the Rumble page, these captions are literal German text and are not looked up
            // through LocalizationService.
            resetButton.Click += this.ResetButton_Click;
            var saveButton = new Button { Content = "Speichern" };
            saveButton.Click += this.SaveButton_Click;
            // From left to right the bottom bar holds the profile name, the save status, reset and
            // save.
            var bottomBar = CreateRow(this.ProfileNameTextBox, this.SaveStatusText, resetButton, saveButton);

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A RowDefinition without a Height is one star, and that default makes this the row
            // that stretches.
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(topBar, 0);
            Grid.SetRow(mainGrid, 1);
            Grid.SetRow(bottomBar, 2);
            AddChildren(root, topBar, mainGrid, bottomBar);
            // InitializeComponent assigns this Grid as the control's Content.
            return root;
        }

        /// <summary>
        /// Fills each widget card and stacks the cards in a fixed order. A WPF element can have
        /// only one parent, so each card and toggle must appear in exactly one place in the tree.
        /// </summary>
        private UIElement BuildWidgetEditorColumn()
        {
            // Border.Child holds one element, so here the toggle is the card's whole content.
            this.RelativeWidgetCard.Child = this.RelativeCheckBox;
            this.StandingsWidgetCard.Child = this.StandingsCheckBox;
            // Cards with a text line hold a stack of the text and the toggle. The other cards hold
            // only the toggle.
            this.TrackMapWidgetCard.Child = CreateStack(this.TrackMapWidgetCardText, this.TrackMapCheckBox);
            this.FuelWidgetCard.Child = CreateStack(this.FuelWidgetCardText, this.FuelCheckBox);
            this.DeltaBarWidgetCard.Child = this.DeltaBarCheckBox;
            this.WeatherWidgetCard.Child = CreateStack(this.WeatherWidgetCardText, this.WeatherCheckBox);
            this.IncidentBarWidgetCard.Child = this.IncidentBarCheckBox;
            this.RejoinHelperWidgetCard.Child = this.RejoinHelperCheckBox;
            this.StreamChatWidgetCard.Child = this.StreamChatCheckBox;

            // The cards stack vertically in one ScrollViewer, followed by the driver navigation,
            // the performance selector and its hint.
            this.WidgetEditorScrollViewer.Content = CreateStack(
                this.RelativeWidgetCard,
                this.StandingsWidgetCard,
                this.TrackMapWidgetCard,
                this.FuelWidgetCard,
                this.DeltaBarWidgetCard,
                this.WeatherWidgetCard,
                this.IncidentBarWidgetCard,
                this.RejoinHelperWidgetCard,
                this.StreamChatWidgetCard,
                this.DriverWidgetNavigation,
                this.PerformanceModeComboBox,
                this.PerformanceHintText);

            // Returns the field itself, so other code can reach the editor's ScrollViewer by name.
            return this.WidgetEditorScrollViewer;
        }

        /// <summary>
        /// Assembles every preview card. Each element is attached to exactly one parent here,
        /// because adding an element that already has a parent raises an exception in WPF.
        /// </summary>
        private UIElement BuildPreviewColumn()
        {
            // In this part the driver widget card shows only the unavailable text.
            this.DriverWidgetPreviewCard.Child = this.PreviewUnavailableText;

            // The header Grids receive their children without row or column settings, so all of
            // them share one cell and overlap. Where there are several children, later ones draw
            // on top.
            this.RelativePreviewHeader.Children.Add(this.RelativePreviewConnectionText);
            this.RelativePreviewFooter.Child = this.RelativePreviewFooterText;
            // The third relative row is the driver-name text itself, with no class bar beside it.
            // Rows 1, 2, 4 and 5 each pair a class bar with a text.
            this.RelativePreviewCard.Child = CreateStack(
                this.RelativePreviewHeader,
                CreateRow(this.RelativePreviewClassBar1, this.RelativePreviewDriver1Text),
                CreateRow(this.RelativePreviewClassBar2, this.RelativePreviewDriver2Text),
                this.PreviewDriverNameText,
                CreateRow(this.RelativePreviewClassBar4, this.RelativePreviewDriver4Text),
                CreateRow(this.RelativePreviewClassBar5, this.RelativePreviewDriver5Text),
                this.RelativePreviewFooter);

            AddChildren(this.StandingsPreviewHeader, this.StandingsPreviewSeriesText, this.StandingsPreviewConnectionText);
            this.StandingsPreviewFooter.Child = this.StandingsPreviewFooterText;
            // The standings preview shows a fixed three driver lines below the average header
            // text.
            this.StandingsPreviewCard.Child = CreateStack(
                this.StandingsPreviewHeader,
                this.StandingsPreviewAverageHeaderText,
                this.StandingsPreviewDriver1Text,
                this.StandingsPreviewDriver2Text,
                this.StandingsPreviewDriver3Text,
                this.StandingsPreviewFooter);

            this.FuelPreviewHeader.Children.Add(this.FuelPreviewConnectionText);
            // The bar track and the bar fill share one Grid cell. Adding the fill second puts it
            // on top of the track, so swapping these two would hide the fill.
            AddChildren(this.FuelPreviewBarPanel, this.FuelPreviewBarTrack, this.FuelPreviewBarFill);
            // The warning text is wrapped in FuelPreviewWarningPanel, and that panel is what the
            // card's stack holds.
            this.FuelPreviewWarningPanel.Child = this.FuelPreviewWarningText;
            this.FuelPreviewFooter.Child = this.FuelPreviewFooterText;
            this.FuelPreviewCard.Child = CreateStack(
                this.FuelPreviewHeader,
                this.FuelPreviewItemsControl,
                this.FuelPreviewBarPanel,
                this.FuelPreviewWarningPanel,
                this.FuelPreviewFooter);

            // This stack holds only the four delta elements. The header and footer have no content
            // of their own here.
            this.DeltaPreviewCard.Child = CreateStack(
                this.DeltaPreviewHeader,
                this.DeltaPreviewValueText,
                this.DeltaPreviewImprovementBar,
                this.DeltaPreviewFooter);

            // The track map card is the only preview built by a separate method.
            this.TrackMapPreviewCard.Child = this.BuildTrackMapPreview();

            this.WeatherPreviewHeader.Children.Add(this.WeatherPreviewConnectionText);
            this.WeatherPreviewFooter.Child = this.WeatherPreviewFooterText;
            this.WeatherPreviewCard.Child = CreateStack(
                this.WeatherPreviewHeader,
                this.WeatherPreviewItemsControl,
                this.WeatherPreviewFooter);

            AddChildren(this.TemperaturePreviewHeader, this.TemperaturePreviewTitleText, this.TemperaturePreviewContextText);
            // This preview card has no matching widget card or toggle in the editor column.
            this.TemperaturePreviewCard.Child = CreateStack(
                this.TemperaturePreviewHeader,
                this.TemperaturePreviewValueText);

            this.StreamChatPreviewCard.Child = CreateStack(
                this.StreamChatPreviewHeader,
                this.StreamChatPreviewMessages);

            // Every preview card goes into the same Grid cell and they stack on top of one
            // another. The last card added draws on top, so which card shows must come from
            // visibility settings rather than from position.
            AddChildren(
                this.CompactPreviewWidgets,
                this.DriverWidgetPreviewCard,
                this.RelativePreviewCard,
                this.StandingsPreviewCard,
                this.FuelPreviewCard,
                this.DeltaPreviewCard,
                this.TrackMapPreviewCard,
                this.WeatherPreviewCard,
                this.TemperaturePreviewCard,
                this.IncidentBarPreviewCard,
                this.RejoinHelperPreviewCard,
                this.StreamChatPreviewCard);

            // The preview grid comes first, followed by the snap check and the edit button, all in
            // one vertical stack that becomes the middle column.
            return CreateStack(
                this.PreviewTitleText,
                this.CompactPreviewWidgets,
                this.SnapToGridCheckBox,
                this.EditPositionsButton);
        }

        /// <summary>
        /// Builds the track map preview. The Viewbox scales the canvas to fit its row, and one
        /// rotation applies to everything drawn on the map.
        /// </summary>
        private UIElement BuildTrackMapPreview()
        {
            // The turn labels live on their own canvas layer. That lets them be shown or hidden as
            // a group while they still rotate with the track.
            AddChildren(
                this.TrackMapPreviewTurnNumbersLayer,
                this.TrackMapPreviewTurn1,
                this.TrackMapPreviewTurn2,
                this.TrackMapPreviewTurn3,
                this.TrackMapPreviewTurn4);

            // The rotation is applied to the content canvas and not to the Viewbox. Because of
            // this, the markers and turn labels turn together with the track paths.
            var trackMapContent = new Canvas { RenderTransform = this.TrackMapPreviewRotateTransform };
            // Order sets drawing depth. The shadow is drawn under the track, the pit lane and
            // start/finish line above the track, and the car markers last so they are never
            // covered.
            AddChildren(
                trackMapContent,
                this.TrackMapPreviewShadowPath,
                this.TrackMapPreviewTrackPath,
                this.TrackMapPreviewPitPath,
                this.TrackMapPreviewStartFinishLine,
                this.TrackMapPreviewTurnNumbersLayer,
                this.TrackMapPreviewPlayerMarker,
                this.TrackMapPreviewOtherMarker1,
                this.TrackMapPreviewOtherMarker2,
                this.TrackMapPreviewOtherMarker3);
            // Viewbox.Child holds one element, so every map layer reaches the Viewbox through the
            // rotated canvas.
            this.TrackMapPreviewViewbox.Child = trackMapContent;

            // The header and footer rows are fields rather than new rows. Code elsewhere can
            // resize or collapse them while the middle row keeps the remaining height.
            var trackMapLayout = new Grid();
            trackMapLayout.RowDefinitions.Add(this.TrackMapPreviewHeaderRow);
            // The middle row is a default star row, and the Viewbox fills it.
            trackMapLayout.RowDefinitions.Add(new RowDefinition());
            trackMapLayout.RowDefinitions.Add(this.TrackMapPreviewFooterRow);
            Grid.SetRow(this.TrackMapPreviewHeader, 0);
            Grid.SetRow(this.TrackMapPreviewViewbox, 1);
            Grid.SetRow(this.TrackMapPreviewFooter, 2);
            // Header, Viewbox and footer each get their row before they are added. Without those
            // settings all three would land in row 0.
            AddChildren(trackMapLayout, this.TrackMapPreviewHeader, this.TrackMapPreviewViewbox, this.TrackMapPreviewFooter);
            return trackMapLayout;
        }

        /// <summary>
        /// Builds the settings column. Every option panel is added to one root in a fixed order,
        /// and each panel is assumed to be shown or hidden for the selected widget.
        /// </summary>
        private UIElement BuildWidgetSettings()
        {
            // The palette buttons go into this WrapPanel in index order.
            var accentPalette = new WrapPanel();
            // Creates 23 palette buttons with no content and a single shared click handler. The
            // handler can only tell which colour was picked from the sender.
            for (var index = 0; index < 23; index++)
            {
                // index runs from 0 to 22, matching the 23 entries of PaletteColors. Tag keeps the
                // hex string, and ColorConverter parses the same string to paint the background. A
                // new palette entry also needs the loop bound raised, and a string that
                // ColorConverter cannot parse throws here.
                var paletteButton = new Button { Tag = PaletteColors[index], Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(PaletteColors[index])), Width = 22, Height = 22 };
                paletteButton.Click += this.AccentPaletteColor_Click;
                accentPalette.Children.Add(paletteButton);
            }

            // Because a Popup is not part of the layout, it takes no space in the options stack
            // where it is placed.
            this.AccentColorPopup.Child = accentPalette;

            // A local button, so it is reachable only through its click handler.
            var applyDesignToAllWidgetsButton = new Button { Content = "Design auf alle Widgets anwenden" };
            applyDesignToAllWidgetsButton.Click += this.ApplyDesignToAllWidgets_Click;

            // Header and footer info lists are grouped so the panel can be hidden as a unit.
            AddChildren(this.SessionInfoOptionsPanel, Caption("Kopfzeile"), this.HeaderInfoItemsControl, Caption("Fußzeile"), this.FooterInfoItemsControl);

            // The lap-time column toggles are nested in their own WrapPanel. That panel is then
            // added to DriverTableOptionsPanel, so they can be hidden apart from the shared
            // columns.
            AddChildren(
                this.StandingsColumnOptionsPanel,
                this.ShowFastestColumnCheckBox,
                this.ShowLastColumnCheckBox,
                this.ShowAverageLapColumnCheckBox);
            AddChildren(
                this.IRatingOptionsPanel,
                this.ShowFullIRatingCheckBox,
                this.WhiteIRatingBackgroundCheckBox,
                this.ShowIRatingGainCheckBox);
            // The name-source caption and its selector form one panel, so both are shown or hidden
            // together.
            AddChildren(this.StandingsNameSourcePanel, Caption("Namen aus"), this.StandingsNameSourceComboBox);
            // The lap-column width sliders get their own panel for the same reason. The gap width
            // slider stays outside this panel.
            AddChildren(
                this.StandingsLapColumnWidthOptionsPanel,
                Caption("Breite schnellste Runde"), this.StandingsFastestWidthSlider,
                Caption("Breite letzte Runde"), this.StandingsLastWidthSlider,
                Caption("Breite Ø Runde"), this.StandingsAverageLapWidthSlider);
            // Nested panels are filled before this call. Each one is added here only once, as a
            // single child.
            AddChildren(
                this.DriverTableOptionsPanel,
                this.ShowPositionColumnCheckBox,
                this.ShowTableCarNumberColumnCheckBox,
                this.ShowGapColumnCheckBox,
                this.ShowCountryFlagCheckBox,
                this.ShowCarModelCheckBox,
                this.ShowSafetyRatingCheckBox,
                this.ShowPenaltyStatusCheckBox,
                this.ShowIRatingColumnCheckBox,
                this.StandingsColumnOptionsPanel,
                Caption("Spaltenreihenfolge"), this.TableColumnOrderItemsControl,
                this.IRatingOptionsPanel,
                this.StandingsNameSourcePanel,
                this.ShowFullDriverNamesCheckBox,
                this.AlternatingRowsCheckBox,
                Caption("Farbe der Wechselzeilen"), this.AlternatingRowColorComboBox,
                Caption("Deckkraft der Wechselzeilen"), this.AlternatingRowOpacitySlider,
                Caption("Breite Position"), this.StandingsPositionWidthSlider,
                Caption("Breite Startnummer"), this.StandingsCarWidthSlider,
                Caption("Breite Fahrer"), this.StandingsDriverWidthSlider,
                Caption("Breite Land"), this.TableCountryWidthSlider,
                Caption("Breite Fahrzeuglogo"), this.TableCarLogoWidthSlider,
                Caption("Größe Fahrzeuglogo"), this.TableCarLogoSizeSlider,
                Caption("Breite Safety Rating"), this.TableSafetyRatingWidthSlider,
                Caption("Breite Strafe"), this.TablePenaltyWidthSlider,
                Caption("Breite iRating"), this.StandingsIRatingWidthSlider,
                Caption("Breite iRating-Gewinn"), this.IRatingGainWidthSlider,
                this.StandingsLapColumnWidthOptionsPanel,
                Caption("Breite Abstand"), this.StandingsGapWidthSlider);

            // Each delta colour gets the same button, swatch and text row as the design colours,
            // built by CreateColorEditor.
            AddChildren(
                this.DeltaOptionsPanel,
                this.DeltaTransparentCheckBox,
                this.DeltaShowLapTimesCheckBox,
                CreateColorEditor(this.DeltaPositiveColorButton, this.DeltaPositiveColorSwatch, this.DeltaPositiveColorTextBox),
                CreateColorEditor(this.DeltaNegativeColorButton, this.DeltaNegativeColorSwatch, this.DeltaNegativeColorTextBox));

            // Captions precede the map selectors and sliders, while the check boxes carry their
            // own text.
            AddChildren(
                this.TrackMapOptionsPanel,
                this.MapTransparentCheckBox,
                Caption("Drehung"), this.MapRotationSlider,
                Caption("Farbe eigenes Fahrzeug"), this.MapPlayerColorComboBox,
                Caption("Größe eigenes Fahrzeug"), this.MapPlayerSizeSlider,
                Caption("Farbe andere Fahrzeuge"), this.MapOtherColorComboBox,
                Caption("Größe andere Fahrzeuge"), this.MapOtherSizeSlider,
                Caption("Streckenbreite"), this.MapTrackWidthSlider,
                this.MapShowTurnNumbersCheckBox,
                this.MapTurnNumberBackgroundCheckBox,
                Caption("Größe der Kurvennummern"), this.MapTurnLabelSizeSlider,
                this.MapShowPitLaneCheckBox,
                this.MapShowStartFinishCheckBox);

            // The lap precision panel is nested inside the timing panel. Hiding the timing panel
            // therefore hides the lap selectors too.
            AddChildren(
                this.StandingsLapPrecisionPanel,
                Caption("Nachkommastellen schnellste Runde"), this.FastestLapDecimalPlacesComboBox,
                Caption("Nachkommastellen letzte Runde"), this.LastLapDecimalPlacesComboBox,
                Caption("Nachkommastellen Ø Runde"), this.AverageLapDecimalPlacesComboBox);
            AddChildren(
                this.TimingPrecisionOptionsPanel,
                Caption("Nachkommastellen"), this.TimingDecimalPlacesComboBox,
                this.StandingsLapPrecisionPanel);

            // The class option check box comes first, then a captioned selector for each of the
            // two other-class colours.
            AddChildren(
                this.RelativeClassOptionsPanel,
                this.RelativeOtherClassColorCheckBox,
                Caption("Farbe andere Klasse"), this.RelativeOtherClassColorComboBox,
                Caption("Farbe dritte Klasse"), this.RelativeOtherClass2ColorComboBox);

            // The six class colour selectors and the focused-layout counts sit in one panel. Every
            // selector in it also raises StandingsLayout_Changed.
            AddChildren(
                this.StandingsLayoutOptionsPanel,
                this.StandingsTransparentCheckBox,
                Caption("Sichtbare Zeilen"), this.StandingsVisibleRowsComboBox,
                this.StandingsMulticlassCheckBox,
                Caption("Klassenfarben"), this.StandingsClassColor1ComboBox,
                this.StandingsClassColor2ComboBox,
                this.StandingsClassColor3ComboBox,
                this.StandingsClassColor4ComboBox,
                this.StandingsClassColor5ComboBox,
                this.StandingsClassColor6ComboBox,
                this.StandingsFocusedLayoutCheckBox,
                Caption("Führende"), this.StandingsTopCountComboBox,
                Caption("Fahrzeuge davor"), this.StandingsAheadComboBox,
                Caption("Fahrzeuge dahinter"), this.StandingsBehindComboBox,
                Caption("Ø Runde über"), this.StandingsAverageLapWindowComboBox);

            // Test and demo buttons are locals that only raise their click handlers.
            var testFuelWarningButton = new Button { Content = "Spritwarnung testen" };
            testFuelWarningButton.Click += this.TestFuelWarningButton_Click;
            // The fuel value texts come right after their sliders with no caption row. The look
            // sliders instead pair caption and value in one row above the slider.
            AddChildren(
                this.FuelOptionsPanel,
                this.FuelVerticalLayoutCheckBox,
                this.FuelMetricItemsControl,
                this.ShowFuelLevelBarCheckBox,
                Caption("Farbe des Füllstandsbalkens"), this.FuelLevelBarColorTextBox,
                Caption("Höhe des Füllstandsbalkens"), this.FuelLevelBarHeightSlider,
                this.FuelLevelBarHeightValueText,
                this.FuelWarningByPercentCheckBox,
                this.FuelWarningPercentSlider,
                this.FuelWarningPercentValueText,
                this.FuelWarningByLapsCheckBox,
                this.FuelWarningLapsSlider,
                this.FuelWarningLapsValueText,
                Caption("Farbe der Warnung"), this.FuelWarningColorTextBox,
                Caption("Warntext"), this.FuelWarningMessageTextBox,
                testFuelWarningButton);

            // The weather panel holds only the layout toggle, the metric list and the wind arrow
            // toggle.
            AddChildren(
                this.WeatherOptionsPanel,
                this.WeatherVerticalLayoutCheckBox,
                this.WeatherMetricItemsControl,
                this.WeatherWindArrowCheckBox);

            var twitchChatDemoButton = new Button { Content = "Twitch-Demonachricht" };
            twitchChatDemoButton.Click += this.TwitchChatDemoButton_Click;
            var youTubeChatDemoButton = new Button { Content = "YouTube-Demonachricht" };
            youTubeChatDemoButton.Click += this.YouTubeChatDemoButton_Click;
            var clearStreamChatButton = new Button { Content = "Chat leeren" };
            // The help button's target address is kept in its Tag, not in its caption.
            var youTubeHelpButton = new Button { Content = "Hilfe zum YouTube-API-Schlüssel", Tag = "https://developers.google.com/youtube/v3/getting-started" };
            youTubeHelpButton.Click += this.OpenYouTubeHelpLink_Click;
            clearStreamChatButton.Click += this.ClearStreamChatButton_Click;
            // Each text box follows its caption. The key test button, the help button and the API
            // status text come right after the key box.
            AddChildren(
                this.StreamChatOptionsPanel,
                Caption("Plattform"), this.ChatPlatformComboBox,
                this.StreamChatConnectionStatusText,
                Caption("Twitch-Kanal"), this.TwitchChannelTextBox,
                Caption("YouTube-Kanal"), this.YouTubeChannelTextBox,
                Caption("YouTube-Video-ID"), this.YouTubeVideoTextBox,
                Caption("YouTube-API-Schlüssel"), this.YouTubeApiKeyTextBox,
                this.YouTubeApiKeyTestButton,
                youTubeHelpButton,
                this.YouTubeApiStatusText,
                Caption("Maximale Nachrichten"), this.ChatMaximumMessagesSlider,
                Caption("Nachrichtenabstand"), this.ChatMessageSpacingSlider,
                this.ChatShowTimestampCheckBox,
                this.ChatShowPlatformCheckBox,
                this.ChatShowBadgesCheckBox,
                this.ChatAuthorColorsCheckBox,
                this.ChatHideCommandsCheckBox,
                this.ChatClearOnControlExitCheckBox,
                twitchChatDemoButton,
                youTubeChatDemoButton,
                clearStreamChatButton);

            // The order here is the order InitializeGroupedSettings reads by index: [0] the title,
            // [1] the enable toggle with the driver widget's options, [2-25] label and control
            // pairs (six colours, font, font size, opacity, corner radius, secondary font size, row
            // height), [26] the apply button, [27] a separator, [28-31] the content checks and
            // [32-41] the ten option panels.
            var accentEditor = CreateColorEditor(this.AccentColorButton, this.AccentColorSwatch, this.AccentColorTextBox);
            // The Popup goes in as the third child of the accent row. As an element it still needs
            // exactly one parent, and this row is that parent.
            accentEditor.Children.Add(this.AccentColorPopup);
            AddChildren(
                this.WidgetSettingsRoot,
                this.SelectedDesignWidgetText,
                CreateStack(this.SelectedWidgetEnabledToggle, this.DriverWidgetOptions),
                Caption("Akzentfarbe"), accentEditor,
                Caption("Textfarbe"), CreateColorEditor(this.TextColorButton, this.TextColorSwatch, this.TextColorTextBox),
                Caption("Gedämpfte Textfarbe"), CreateColorEditor(this.MutedTextColorButton, this.MutedTextColorSwatch, this.MutedTextColorTextBox),
                Caption("Hintergrund"), CreateColorEditor(this.BackgroundColorButton, this.BackgroundColorSwatch, this.BackgroundColorTextBox),
                Caption("Kopfzeilenhintergrund"), CreateColorEditor(this.HeaderBackgroundColorButton, this.HeaderBackgroundColorSwatch, this.HeaderBackgroundColorTextBox),
                Caption("Fußzeilenhintergrund"), CreateColorEditor(this.FooterBackgroundColorButton, this.FooterBackgroundColorSwatch, this.FooterBackgroundColorTextBox),
                Caption("Schriftart"), this.FontFamilyComboBox,
                CreateRow(Caption("Schriftgröße"), this.FontScaleValueText), this.FontScaleSlider,
                CreateRow(Caption("Deckkraft"), this.OpacityValueText), this.OpacitySlider,
                CreateRow(Caption("Eckenradius"), this.CornerRadiusValueText), this.CornerRadiusSlider,
                CreateRow(Caption("Sekundäre Schriftgröße"), this.SecondaryFontScaleValueText), this.SecondaryFontScaleSlider,
                CreateRow(Caption("Zeilenhöhe"), this.RowHeightValueText), this.RowHeightSlider,
                applyDesignToAllWidgetsButton,
                new Separator(),
                this.ShowHeaderCheckBox,
                this.ShowCarNumberCheckBox,
                this.ShowLicenseCheckBox,
                this.AnimationsCheckBox,
                this.SessionInfoOptionsPanel,
                this.DriverTableOptionsPanel,
                this.DeltaOptionsPanel,
                this.TrackMapOptionsPanel,
                this.TimingPrecisionOptionsPanel,
                this.RelativeClassOptionsPanel,
                this.StandingsLayoutOptionsPanel,
                this.FuelOptionsPanel,
                this.WeatherOptionsPanel,
                this.StreamChatOptionsPanel);

            // Returns the field, the same object whose child indexes are fixed above.
            return this.WidgetSettingsRoot;
        }

        /// <summary>Colours offered by the design colour popup, one per palette button.</summary>
        private static readonly string[] PaletteColors =
        [
            "#FFFF3D2E", "#FFFF6A00", "#FFFFC400", "#FFFFE45C", "#FF00D084", "#FF4ED69C", "#FF00CDEB", "#FF1E88FF",
            "#FF3F51B5", "#FFB15CFF", "#FFFF4FA3", "#FFFF5C68", "#FFFFFFFF", "#FFF7F8FA", "#FFA2AAB8", "#FF6B7280",
            "#FF3A3F4B", "#FF20262E", "#FF1D222B", "#FF12151B", "#FF000000", "#E612151B", "#00000000",
        ];

        /// <summary>Colours offered by the class, marker and row colour selectors.</summary>
        private static readonly (string Name, string Color)[] SelectableColors =
        [
            ("Rot", "#FFFF3D2E"), ("Grün", "#FF00D084"), ("Blau", "#FF1E88FF"), ("Gelb", "#FFFFC400"), ("Violett", "#FFB15CFF"),
            ("Türkis", "#FF00CDEB"), ("Reines Rot", "#FFFF0000"), ("Dunkelgrau", "#FF20262E"), ("Weiß", "#FFFFFFFF"), ("Schwarz", "#FF000000"),
        ];

        /// <summary>
        /// Gives the controls what a markup page would: the widget and button texts, the items of
        /// the fixed selectors (Tag holds the stored value), the slider ranges in the units the
        /// settings keep, the switch style of the widget toggles and the editor lists' templates.
        /// </summary>
        private void ConfigureLayoutControls()
        {
            // CheckBox, ToggleButton and Button all derive from ContentControl, so one loop sets
            // Content on all of them.
            foreach (var (control, text) in new (ContentControl, string)[]
            {
                (this.VisionEnabledCheckBox, "Vision aktiv"), (this.RelativeCheckBox, "Relative"), (this.StandingsCheckBox, "Standings"),
                (this.TrackMapCheckBox, ""), (this.FuelCheckBox, ""), (this.DeltaBarCheckBox, "Delta"), (this.WeatherCheckBox, ""),
                (this.IncidentBarCheckBox, "Incidents"), (this.RejoinHelperCheckBox, "Rejoin-Helfer"), (this.StreamChatCheckBox, "Stream-Chat"),
                (this.SnapToGridCheckBox, "Am Raster ausrichten"), (this.EditPositionsButton, "Positionen bearbeiten"),
                (this.ShowHeaderCheckBox, "Kopfzeile anzeigen"), (this.ShowCarNumberCheckBox, "Startnummer anzeigen"),
                (this.ShowLicenseCheckBox, "Lizenz anzeigen"), (this.AnimationsCheckBox, "Animationen"),
                (this.ShowPositionColumnCheckBox, "Position"), (this.ShowTableCarNumberColumnCheckBox, "Startnummer"),
                (this.ShowGapColumnCheckBox, "Abstand"), (this.ShowCountryFlagCheckBox, "Landesflagge"), (this.ShowCarModelCheckBox, "Fahrzeuglogo"),
                (this.ShowSafetyRatingCheckBox, "Safety Rating"), (this.ShowPenaltyStatusCheckBox, "Strafen"), (this.ShowIRatingColumnCheckBox, "iRating"),
                (this.ShowFastestColumnCheckBox, "Schnellste Runde"), (this.ShowLastColumnCheckBox, "Letzte Runde"), (this.ShowAverageLapColumnCheckBox, "Ø Runde"),
                (this.ShowFullIRatingCheckBox, "Volles iRating"), (this.WhiteIRatingBackgroundCheckBox, "Weißer iRating-Hintergrund"),
                (this.ShowIRatingGainCheckBox, "iRating-Gewinn"), (this.ShowFullDriverNamesCheckBox, "Volle Fahrernamen"),
                (this.AlternatingRowsCheckBox, "Wechselnde Zeilenfarbe"), (this.DeltaTransparentCheckBox, "Transparenter Hintergrund"),
                (this.DeltaShowLapTimesCheckBox, "Rundenzeiten anzeigen"), (this.MapTransparentCheckBox, "Transparenter Hintergrund"),
                (this.MapShowTurnNumbersCheckBox, "Kurvennummern"), (this.MapTurnNumberBackgroundCheckBox, "Hintergrund der Kurvennummern"),
                (this.MapShowPitLaneCheckBox, "Boxengasse"), (this.MapShowStartFinishCheckBox, "Start/Ziel-Linie"),
                (this.RelativeOtherClassColorCheckBox, "Andere Klassen einfärben"), (this.StandingsTransparentCheckBox, "Transparenter Hintergrund"),
                (this.StandingsMulticlassCheckBox, "Multiclass"), (this.StandingsFocusedLayoutCheckBox, "Fokus-Ansicht"),
                (this.FuelVerticalLayoutCheckBox, "Senkrechte Anordnung"), (this.ShowFuelLevelBarCheckBox, "Füllstandsbalken"),
                (this.FuelWarningByPercentCheckBox, "Warnung nach Prozent"), (this.FuelWarningByLapsCheckBox, "Warnung nach Runden"),
                (this.WeatherVerticalLayoutCheckBox, "Senkrechte Anordnung"), (this.WeatherWindArrowCheckBox, "Windpfeil"),
                (this.YouTubeApiKeyTestButton, "Schlüssel testen"), (this.ChatShowTimestampCheckBox, "Uhrzeit"),
                (this.ChatShowPlatformCheckBox, "Plattform"), (this.ChatShowBadgesCheckBox, "Abzeichen"), (this.ChatAuthorColorsCheckBox, "Autorenfarben"),
                (this.ChatHideCommandsCheckBox, "Befehle ausblenden"), (this.ChatClearOnControlExitCheckBox, "Beim Beenden leeren"),
            })
            {
                // The three empty strings clear the toggles of the cards that carry their own text
                // line.
                control.Content = text;
            }

            foreach (var value in new[] { this.FontScaleValueText, this.OpacityValueText, this.CornerRadiusValueText, this.SecondaryFontScaleValueText, this.RowHeightValueText })
            {
                // A left margin of 8 separates the value from its caption in the row. The top of 6
                // and bottom of 2 match the margin Caption uses, so label and value line up.
                value.Margin = new Thickness(8, 6, 0, 2);
            }

            foreach (var toggle in new[] { this.RelativeCheckBox, this.StandingsCheckBox, this.TrackMapCheckBox, this.FuelCheckBox, this.DeltaBarCheckBox, this.WeatherCheckBox, this.IncidentBarCheckBox, this.RejoinHelperCheckBox, this.StreamChatCheckBox })
            {
                // SetResourceReference resolves the style like a dynamic resource. It applies once
                // the toggle can reach the key, follows later changes to it, and leaves the
                // default style in place without throwing if the key is never found.
                toggle.SetResourceReference(StyleProperty, "VisionWidgetSwitchStyle");
            }

            // AddItems pairs display text with a Tag value. For example, the item showing
            // Ausgewogen carries Balanced.
            AddItems(this.PerformanceModeComboBox, ("Eco", "Eco"), ("Ausgewogen", "Balanced"), ("Flüssig", "Smooth"));
            AddItems(this.ChatPlatformComboBox, ("Twitch", "Twitch"), ("YouTube", "YouTube"), ("Twitch und YouTube", "Both"));
            AddItems(this.StandingsNameSourceComboBox, ("Fahrer", "Driver"), ("Team", "Team"));
            foreach (var decimals in new[] { this.TimingDecimalPlacesComboBox, this.FastestLapDecimalPlacesComboBox, this.LastLapDecimalPlacesComboBox, this.AverageLapDecimalPlacesComboBox })
            {
                // Each of the four precision selectors gets its own four items.
                AddItems(decimals, ("0", "0"), ("1", "1"), ("2", "2"), ("3", "3"));
            }
            AddItems(this.StandingsTopCountComboBox, ("1", "1"), ("2", "2"), ("3", "3"));
            // Shows 3 Runden, 5 Runden and 10 Runden but stores only 3, 5 or 10 in Tag.
            AddItems(this.StandingsAverageLapWindowComboBox, ("3 Runden", "3"), ("5 Runden", "5"), ("10 Runden", "10"));
            foreach (var colors in new[]
            {
                this.AlternatingRowColorComboBox, this.MapPlayerColorComboBox, this.MapOtherColorComboBox, this.RelativeOtherClassColorComboBox,
                this.RelativeOtherClass2ColorComboBox, this.StandingsClassColor1ComboBox, this.StandingsClassColor2ComboBox, this.StandingsClassColor3ComboBox,
                this.StandingsClassColor4ComboBox, this.StandingsClassColor5ComboBox, this.StandingsClassColor6ComboBox,
            })
            {
                // Each selector gets new ComboBoxItem objects, because one item can sit in only
                // one list. Eleven selectors with ten colours each make 110 items.
                foreach (var (name, color) in SelectableColors)
                {
                    // Foreground is parsed from the same hex string as Tag, so each colour name is
                    // written in its own colour.
                    colors.Items.Add(new ComboBoxItem { Content = name, Tag = color, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) });
                }
            }

            // Percent sliders hold the scale times 100; the rest hold pixels, degrees, laps or counts.
            foreach (var (slider, minimum, maximum) in new (Slider, double, double)[]
            {
                (this.FontScaleSlider, 50, 200), (this.OpacitySlider, 10, 100), (this.CornerRadiusSlider, 0, 30),
                (this.SecondaryFontScaleSlider, 50, 200), (this.RowHeightSlider, 20, 80), (this.AlternatingRowOpacitySlider, 0, 100),
                (this.StandingsPositionWidthSlider, 20, 120), (this.StandingsCarWidthSlider, 20, 120), (this.StandingsDriverWidthSlider, 80, 500),
                (this.TableCountryWidthSlider, 16, 80), (this.TableCarLogoWidthSlider, 16, 120), (this.TableCarLogoSizeSlider, 12, 80),
                (this.TableSafetyRatingWidthSlider, 30, 120), (this.TablePenaltyWidthSlider, 30, 120), (this.StandingsIRatingWidthSlider, 30, 120),
                (this.IRatingGainWidthSlider, 30, 120), (this.StandingsFastestWidthSlider, 50, 160), (this.StandingsLastWidthSlider, 50, 160),
                (this.StandingsAverageLapWidthSlider, 50, 160), (this.StandingsGapWidthSlider, 40, 160), (this.MapRotationSlider, 0, 360),
                (this.MapPlayerSizeSlider, 8, 60), (this.MapOtherSizeSlider, 8, 60), (this.MapTrackWidthSlider, 2, 20),
                (this.MapTurnLabelSizeSlider, 8, 48), (this.FuelLevelBarHeightSlider, 2, 30), (this.FuelWarningPercentSlider, 1, 50),
                (this.FuelWarningLapsSlider, 0.5, 10), (this.ChatMaximumMessagesSlider, 5, 200), (this.ChatMessageSpacingSlider, 0, 30),
            })
            {
                // ConnectLayoutEvents runs before this method, so the handlers are already
                // attached. A Slider's Value starts at 0, and raising Minimum above it coerces
                // Value up. FontScaleSlider going from 0 to 50 raises StyleSlider_Changed, and
                // FuelWarningLapsSlider going from 0 to 0.5 raises its handler, all before
                // BuildLayoutRoot has built the tree. Sliders whose minimum is 0 raise nothing
                // here.
                slider.Minimum = minimum;
                // Minimum is set first. For a range of 50 to 200, Maximum is first pulled up to 50
                // and then set to 200, while Value stays at 50.
                slider.Maximum = maximum;
            }

            // The header and footer lists share the info handlers and differ only in the Tag
            // written onto their arrow buttons.
            this.HeaderInfoItemsControl.ItemTemplate = CreateEditorItemTemplate(this.WidgetInfoField_Changed, this.InfoFieldMoveUp_Click, this.InfoFieldMoveDown_Click, "Header", true);
            this.FooterInfoItemsControl.ItemTemplate = CreateEditorItemTemplate(this.WidgetInfoField_Changed, this.InfoFieldMoveUp_Click, this.InfoFieldMoveDown_Click, "Footer", true);
            // The fuel and weather lists share the metric handlers and differ only in their Tag.
            this.FuelMetricItemsControl.ItemTemplate = CreateEditorItemTemplate(this.MetricField_Changed, this.MetricFieldMoveUp_Click, this.MetricFieldMoveDown_Click, "Fuel", true);
            this.WeatherMetricItemsControl.ItemTemplate = CreateEditorItemTemplate(this.MetricField_Changed, this.MetricFieldMoveUp_Click, this.MetricFieldMoveDown_Click, "Weather", true);
            // The table column list passes null for the change handler and no checks, so its rows
            // show only a label and arrows.
            this.TableColumnOrderItemsControl.ItemTemplate = CreateEditorItemTemplate(null, this.TableColumnMoveUp_Click, this.TableColumnMoveDown_Click, "Table", false);
        }

        /// <summary>
        /// One row of an editor list: with checks, "shown" and "as icon" bound to the item, whose
        /// Click (raised after the binding wrote the item) runs the change handler; otherwise the
        /// label alone. Up and down buttons carry the list's name in Tag for the move handlers.
        /// </summary>
        private static DataTemplate CreateEditorItemTemplate(RoutedEventHandler? changed, RoutedEventHandler moveUp, RoutedEventHandler moveDown, string list, bool withChecks)
        {
            // FrameworkElementFactory only describes the row. WPF builds a new StackPanel from it
            // for each item in the list.
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            if (withChecks)
            {
                // The first check has no fixed caption and shows the item's Label. The second is
                // captioned Symbol. They bind IsChecked to the item's IsEnabled and UseIcon in
                // turn.
                foreach (var (path, caption) in new[] { ("IsEnabled", (string?)null), ("UseIcon", "Symbol") })
                {
                    var check = new FrameworkElementFactory(typeof(CheckBox));
                    if (caption == null) check.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Label"));
                    else check.SetValue(ContentControl.ContentProperty, caption);
                    // IsChecked binds two-way by default, so ticking a box writes the item's
                    // property with no extra code.
                    check.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path));
                    check.SetValue(MarginProperty, new Thickness(0, 2, 10, 2));
                    // changed is null only for the table list, which passes withChecks false, so
                    // the null-forgiving operator never meets a null here.
                    check.AddHandler(ButtonBase.ClickEvent, changed!);
                    row.AppendChild(check);
                }
            }
            else
            {
                var label = new FrameworkElementFactory(typeof(TextBlock));
                label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
                label.SetValue(MarginProperty, new Thickness(0, 2, 10, 2));
                row.AppendChild(label);
            }
            // The arrow buttons are added after the checks or label, so they sit at the right end
            // of every row.
            foreach (var (text, handler) in new[] { ("▲", moveUp), ("▼", moveDown) })
            {
                var button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(ContentControl.ContentProperty, text);
                // Every row of a list carries the same Tag, for example Fuel for every row of
                // FuelMetricItemsControl. That list name is the only data the button carries about
                // its list.
                button.SetValue(TagProperty, list);
                button.AddHandler(ButtonBase.ClickEvent, handler);
                row.AppendChild(button);
            }
            // The template is built at run time but is used the same way as one declared in
            // markup.
            return new DataTemplate { VisualTree = row };
        }

        private static void AddItems(ComboBox comboBox, params (string Content, string Tag)[] items)
        {
            foreach (var (content, tag) in items)
            {
                // Items are added in argument order and none is selected, so SelectedIndex stays
                // at -1 until something sets it.
                comboBox.Items.Add(new ComboBoxItem { Content = content, Tag = tag });
            }
        }

        /// <summary>A caption above a control of the settings column.</summary>
        private static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 6, 0, 2) };

        /// <summary>
        /// Wires one handler to both Checked and Unchecked. Indeterminate is not wired, so a
        /// three-state toggle reaching null raises nothing.
        /// </summary>
        private static void WireToggle(ToggleButton toggle, RoutedEventHandler handler)
        {
            toggle.Checked += handler;
            toggle.Unchecked += handler;
        }

        /// <summary>
        /// The swatch becomes the button's content, so clicking the colour preview opens the
        /// picker. Returns a horizontal row of the button and the text box.
        /// </summary>
        private static StackPanel CreateColorEditor(Button button, Border swatch, TextBox textBox)
        {
            // Content is a single slot, so once the swatch is set here it cannot be placed
            // anywhere else.
            button.Content = swatch;
            return CreateRow(button, textBox);
        }

        /// <summary>
        /// Reuses CreateStack and then switches it to horizontal. The children keep their argument
        /// order, left to right.
        /// </summary>
        private static StackPanel CreateRow(params UIElement[] children)
        {
            var row = CreateStack(children);
            // Changing Orientation after the children are added only affects layout, so their
            // order stays left to right.
            row.Orientation = Orientation.Horizontal;
            return row;
        }

        /// <summary>
        /// Returns a new vertical StackPanel. Its children keep their argument order, top to
        /// bottom.
        /// </summary>
        private static StackPanel CreateStack(params UIElement[] children)
        {
            var panel = new StackPanel();
            // The params array is passed on as it is, so the panel keeps the caller's order.
            AddChildren(panel, children);
            return panel;
        }

        /// <summary>
        /// Adds the children in order. In Grid and Canvas parents that order is also the drawing
        /// order, later on top. An element that already has a parent makes Children.Add throw.
        /// </summary>
        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            foreach (var child in children)
            {
                // Children.Add throws for an element that already has a parent, which is why each
                // named field is added in exactly one place.
                panel.Children.Add(child);
            }
        }
    }
}
