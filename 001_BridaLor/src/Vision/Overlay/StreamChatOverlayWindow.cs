/*
 * Hosts a borderless, always-on-top chat overlay that shows Twitch and YouTube messages newest
 * first. Messages arrive from a StreamChatClient, which may raise events on another thread, so
 * they are marshalled onto the window's dispatcher and then rendered. Every instance writes to one
 * static, lock-guarded history list that is loaded from a JSON file once per process and saved
 * back after each change unless clear-on-exit is set. ApplySettings must run before messages are
 * useful, because it loads the history, styles the card, starts the client and redraws the rows.
 * UpdateMessageInsets shifts each row sideways to follow the window's skew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision.Chat;

namespace BridaLor.Vision.Overlay;

internal sealed class StreamChatOverlayWindow : Window, IDisposable
{
    /// <summary>
    /// Guards SharedHistory, _historyInitialized and the history file, because every overlay
    /// instance and the static clear methods share them.
    /// </summary>
    private static readonly object HistorySync = new();
    /// <summary>
    /// Holds messages oldest first. TrimHistory removes from the front, and BrowserHistory reverses
    /// the list to return newest first.
    /// </summary>
    private static readonly List<StreamChatMessage> SharedHistory = [];
    /// <summary>
    /// Set the first time any instance calls InitializeHistory, so the file is read at most once
    /// per process.
    /// </summary>
    private static bool _historyInitialized;
    private static readonly string HistoryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnevo", "Control", "stream-chat-history.json");
    private readonly StreamChatClient _client = new();
    private readonly Border _card;
    private readonly Border _header;
    private readonly Border _accentBar;
    private readonly VisionWindowShapeEditor _shapeEditor;
    private readonly TextBlock _title;
    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Keeps rendered rows in arrival order so the oldest can be removed, while the panel itself
    /// shows them newest first.
    /// </summary>
    private readonly Queue<UIElement> _messageRows = new();
    private bool _editMode;
    private VisionWidgetSettings _settings = new() { Kind = VisionWidgetKind.StreamChat };
    private VisionThemeSettings _theme = new();
    /// <summary>
    /// Holds the last client configuration that was started, so ApplySettings restarts the client
    /// only when a connection setting changes.
    /// </summary>
    private string _configurationKey = string.Empty;
    public event Action? BoundsChanged;
    public event Action<string>? StatusChanged;
    public StreamChatOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        MinWidth = 260;
        MinHeight = 180;
        _title = new()
        {
            Text = "",
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid headerLayout = new();
        // A fixed 4-pixel column holds the accent bar, and the title fills the remaining space.
        headerLayout.ColumnDefinitions.Add(new() { Width = new(4) });
        headerLayout.ColumnDefinitions.Add(new());
        _accentBar = new()
        {
            Width = 4,
            Margin = new(0, 8, 0, 8),
            CornerRadius = new(0, 2, 2, 0)
        };
        headerLayout.Children.Add(_accentBar);
        Grid.SetColumn(_title, 1);
        _title.Margin = new(10, 0, 12, 0);
        headerLayout.Children.Add(_title);
        _header = new()
        {
            Padding = new(0),
            Child = headerLayout
        };
        _messages = new()
        {
            Margin = new(10, 7, 10, 9)
        };
        _scroll = new()
        {
            Content = _messages,
            Tag = "ShapeCompensationGroup",
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid layout = new();
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new());
        layout.Children.Add(_header);
        Grid.SetRow(_scroll, 1);
        layout.Children.Add(_scroll);
        _card = new()
        {
            Child = layout,
            ClipToBounds = true
        };
        Content = _card;
        _shapeEditor = new(this, _card, layout, VisionWidgetKind.StreamChat);
        _shapeEditor.ShapeChanged += UpdateMessageInsets;
        _client.MessageReceived += Client_MessageReceived;
        _client.StatusChanged += Client_StatusChanged;
        // Bounds are reported only while editing, so changes made by the user in edit mode can be
        // picked up through BoundsChanged.
        LocationChanged += (_, _) => { if (_editMode) BoundsChanged?.Invoke(); };
        // A size change alters the skew geometry, so row insets are recomputed even outside edit
        // mode.
        SizeChanged += (_, _) => { UpdateMessageInsets(); if (_editMode) BoundsChanged?.Invoke(); };
        _card.MouseLeftButtonDown += (_, e) =>
        {
            if (!_editMode || e.ButtonState != MouseButtonState.Pressed)
                return;
            // DragMove throws when the left button is no longer down; that exception is ignored.
            try { DragMove(); } catch { /* Ignore invalid mouse state. */ }
        };
        // Closing the window detaches the client and shape editor handlers, so no further messages
        // reach a closed window.
        Closed += (_, _) => Dispose();
    }
    public void ApplySettings(VisionSettings settings)
    {
        _settings = settings.GetWidget(VisionWidgetKind.StreamChat);
        _theme = settings.GetThemeForWidget(VisionWidgetKind.StreamChat);
        // Runs before any rendering so the persisted history is in SharedHistory when
        // RenderHistory reads it; it does nothing after the first call.
        InitializeHistory();
        // Each theme color falls back to a fixed value if it cannot be parsed, and the card and
        // header backgrounds scale their alpha by the theme opacity.
        _card.Background = Brush(_theme.BackgroundColor, "#E6161616", _theme.Opacity);
        _card.BorderBrush = Brush(_theme.MutedTextColor, "#594C5868", 0.35);
        _card.BorderThickness = _settings.ShowBorder ? new(_theme.BorderThickness) : new(0);
        _card.CornerRadius = new(_theme.CornerRadius);
        _header.Background = Brush(_theme.HeaderBackgroundColor, "#F2222222", _theme.Opacity);
        _header.Visibility = _settings.ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        _title.Foreground = Brush(_theme.TextColor, "#FFF7F8FA");
        _accentBar.Background = Brush(_theme.AccentColor, "#FFFF3D2E");
        _shapeEditor.Apply(_settings, _card.BorderBrush, _settings.ShowBorder ? _theme.BorderThickness : 0, _accentBar.Background);
        UpdateMessageInsets();
        FontFamily = VisionFontCatalog.Create(_theme.FontFamily);
        // Scales the whole card, including header and rows, by the font scale kept within 0.5 to
        // 2.5; a scale of 3 renders at 2.5.
        _card.LayoutTransform = new ScaleTransform(Math.Clamp(_theme.FontScale, 0.5, 2.5), Math.Clamp(_theme.FontScale, 0.5, 2.5));
        // Includes the API key and video id, so changing any of these fields reconnects, while
        // purely visual changes leave the running client alone.
        string configurationKey = $"{_settings.ChatPlatform}|{_settings.TwitchChannel}|{_settings.YouTubeChannel}|{_settings.YouTubeVideoId}|{_settings.YouTubeApiKey}";
        if (!string.Equals(configurationKey, _configurationKey, StringComparison.Ordinal))
        {
            _configurationKey = configurationKey;
            _client.Start(_settings);
        }
        // Rebuilds rows from the shared history on every call, so new styling applies to existing
        // messages too.
        RenderHistory();
        UpdateHistoryPersistence();
    }
    public void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        _shapeEditor.SetEditMode(enabled);
        ResizeMode = enabled ? ResizeMode.CanResize : ResizeMode.NoResize;
        // Sample rows appear only in an empty panel. They pass through AddMessage, so they also
        // enter the shared history and the saved file.
        if (enabled && _messages.Children.Count == 0)
        {
            AddMessage(new(DateTimeOffset.Now, "Twitch", "SimRacer", L("Bereit für die nächste Runde!", "Ready for the next lap!"), "#FF914D", "SUB"));
            AddMessage(new(DateTimeOffset.Now, "YouTube", "RaceFan", L("Viel Erfolg im Rennen 👋", "Good luck in the race 👋"), "#FF3D4D", "MEMBER"));
        }
    }
    public void SetHostApplicationActive(bool active)
    {
        // Drops Topmost while the host application is active, so the overlay does not cover it.
        Topmost = !active;
    }
    public void AddDemoMessage(string platform)
    {
        bool youtube = string.Equals(platform, "YouTube", StringComparison.OrdinalIgnoreCase);
        AddMessage(youtube
            ? new(DateTimeOffset.Now, "YouTube", "YouTubeDemo", L("Das ist eine YouTube-Demonachricht 👋", "This is a YouTube demo message 👋"), "#FFFF4E45", "MEMBER")
            : new(DateTimeOffset.Now, "Twitch", "TwitchDemo", L("Das ist eine Twitch-Demonachricht!", "This is a Twitch demo message!"), "#FFA970FF", "SUB"));
    }
    /// <summary>
    /// Chooses English only when the current language is exactly "en"; any other value picks the
    /// German text.
    /// </summary>
    private static string L(string german, string english) => LocalizationService.CurrentLanguage == "en" ? english : german;
    public void ClearMessages()
    {
        ClearStoredMessages();
        _messages.Children.Clear();
        _messageRows.Clear();
    }
    /// <summary>
    /// Static so callers without an instance can clear the shared history and delete its file.
    /// </summary>
    public static void ClearStoredMessages()
    {
        lock (HistorySync)
        {
            SharedHistory.Clear();
            DeleteHistoryFile();
        }
    }
    public static void ApplyControlExitPolicy(bool clearOnExit)
    {
        if (clearOnExit)
            ClearStoredMessages();
    }
    public void Pause()
    {
        _client.Stop();
        // Clearing the key forces the next ApplySettings to start the client again, even with
        // unchanged settings.
        _configurationKey = string.Empty;
        StatusChanged?.Invoke("Chat pausiert");
    }
    private void Client_MessageReceived(StreamChatMessage message)
    {
        // Command filtering runs on the client's thread before marshalling, so hidden commands
        // never reach the history or the file.
        if (_settings.ChatHideCommands && message.Text.TrimStart().StartsWith('!'))
            return;
        // Posts to the UI thread because rendering touches WPF elements, which only their
        // dispatcher thread may change.
        _ = Dispatcher.BeginInvoke(() => AddMessage(message));
    }
    private void Client_StatusChanged(string status)
    {
        _ = Dispatcher.BeginInvoke(() => StatusChanged?.Invoke(status));
    }
    private void AddMessage(StreamChatMessage message)
    {
        lock (HistorySync)
        {
            SharedHistory.Add(message);
            // The history cap is kept between 5 and 200. With a setting of 50, the 51st message
            // removes the oldest stored one before saving.
            TrimHistory(Math.Clamp(_settings.ChatMaximumMessages, 5, 200));
            // Called while HistorySync is held, so the list cannot change while it is being
            // serialized.
            SaveHistoryIfEnabled();
        }
        RenderMessage(message);
    }
    private void RenderMessage(StreamChatMessage message)
    {
        TextBlock text = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(_theme.TextColor, "#FFF7F8FA"),
            FontSize = 13 * Math.Clamp(_theme.SecondaryFontScale, 0.5, 2.5),
            Margin = new(0, 0, 0, Math.Clamp(_settings.ChatMessageSpacing, 0, 30))
        };
        if (_settings.ChatShowTimestamp)
        {
            text.Inlines.Add(new Run(message.Timestamp.ToLocalTime().ToString("HH:mm") + " ")
            {
                Foreground = Brush(_theme.MutedTextColor, "#FFAAAAAA"),
                FontSize = 10
            });
        }
        if (_settings.ChatShowPlatform)
        {
            text.Inlines.Add(new Run(message.Platform == "Twitch" ? "TW " : "YT ")
            {
                Foreground = message.Platform == "Twitch" ? Brush("#FFA970FF", "#FFA970FF") : Brush("#FFFF4E45", "#FFFF4E45"),
                FontWeight = FontWeights.Bold,
                FontSize = 10
            });
        }
        if (_settings.ChatShowBadges && !string.IsNullOrWhiteSpace(message.Badge))
        {
            text.Inlines.Add(new Run(message.Badge + " ")
            {
                Foreground = Brush(_theme.AccentColor, "#FFFF3D2E"),
                FontWeight = FontWeights.Bold,
                FontSize = 9
            });
        }
        text.Inlines.Add(new Run(message.Author + ": ")
        {
            Foreground = _settings.ChatUseAuthorColors ? Brush(message.Color, _theme.AccentColor) : Brush(_theme.AccentColor, "#FFFF3D2E"),
            FontWeight = FontWeights.Bold
        });
        text.Inlines.Add(new Run(message.Text));
        // New rows go to the top of the panel, and the queue records the order of arrival for
        // removing rows.
        _messages.Children.Insert(0, text);
        _messageRows.Enqueue(text);
        int maximum = Math.Clamp(_settings.ChatMaximumMessages, 5, 200);
        // Uses the same 5 to 200 clamp as the history, so the visible rows never exceed the stored
        // count.
        while (_messageRows.Count > maximum)
        {
            UIElement oldest = _messageRows.Dequeue();
            _messages.Children.Remove(oldest);
        }
        // Keeps the newest row, which is at the top, in view.
        _scroll.ScrollToTop();
        // Waits until layout at Loaded priority, so the new row has a measured height before the
        // insets are recomputed.
        _ = Dispatcher.BeginInvoke(UpdateMessageInsets, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    internal static StreamChatMessage[] BrowserHistory()
    {
        lock (HistorySync)
            return [.. SharedHistory.AsEnumerable().Reverse().Take(200)];
    }
    private void RenderHistory()
    {
        _messages.Children.Clear();
        _messageRows.Clear();
        int maximum = Math.Clamp(_settings.ChatMaximumMessages, 5, 200);
        List<StreamChatMessage> restored;
        lock (HistorySync)
        {
            TrimHistory(maximum);
            // Copied under the lock, then rendered outside it. Rendering oldest first while
            // inserting each row at index 0 leaves the newest message on top.
            restored = [.. SharedHistory.TakeLast(maximum)];
        }
        foreach (StreamChatMessage item in restored)
            RenderMessage(item);
    }
    private void InitializeHistory()
    {
        lock (HistorySync)
        {
            if (_historyInitialized)
                return;
            _historyInitialized = true;
            // With clear-on-exit set, a file left from earlier is deleted instead of loaded.
            if (_settings.ChatClearOnControlExit)
            {
                DeleteHistoryFile();
                return;
            }
            try
            {
                if (!File.Exists(HistoryFile))
                    return;
                List<StreamChatMessage>? restored = JsonSerializer.Deserialize<List<StreamChatMessage>>(File.ReadAllText(HistoryFile));
                if (restored is not null)
                    SharedHistory.AddRange(restored);
            }
            catch
            {
                // A file that cannot be read or parsed is deleted, so later starts do not fail on
                // it again.
                DeleteHistoryFile();
            }
        }
    }
    private void UpdateHistoryPersistence()
    {
        lock (HistorySync)
        {
            // Turning clear-on-exit on while running also removes any file already written.
            if (_settings.ChatClearOnControlExit)
            {
                DeleteHistoryFile();
                return;
            }
            SaveHistoryIfEnabled();
        }
    }
    private void SaveHistoryIfEnabled()
    {
        // Callers must hold HistorySync, because this method serializes the shared list.
        if (_settings.ChatClearOnControlExit)
            return;
        try
        {
            string? directory = Path.GetDirectoryName(HistoryFile);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(HistoryFile, JsonSerializer.Serialize(SharedHistory));
        }
        catch
        {
            // Ignore temporary storage access or serialization issues.
        }
    }
    private static void TrimHistory(int maximum)
    {
        if (SharedHistory.Count > maximum)
            SharedHistory.RemoveRange(0, SharedHistory.Count - maximum);
    }
    private static void DeleteHistoryFile()
    {
        try
        {
            if (File.Exists(HistoryFile))
                File.Delete(HistoryFile);
        }
        catch
        {
            // Ignore temporary storage deletion conflicts.
        }
    }
    private void UpdateMessageInsets()
    {
        double width = Math.Max(1, ActualWidth), height = Math.Max(1, ActualHeight);
        double skew = Math.Clamp(_settings.WindowSkewDegrees, -14, 14);
        // The sideways shift is tan(skew) × height, capped at 90 and at 22% of the width. With a
        // skew of 10°, a height of 400 and a width of 300, tan gives about 70.5, the caps give 66,
        // so maxOffset is 66.
        double maxOffset = Math.Min(Math.Abs(Math.Tan(skew * Math.PI / 180) * height), Math.Min(90, width * 0.22));
        _messages.Margin = new(0, 7, 0, 9);
        // Starts at the first row's top in window coordinates, so each row's position can be
        // compared with the full window height.
        double headerHeight = _header.Visibility == Visibility.Visible ? _header.ActualHeight : 0;
        // Vertical position follows the complete message stack. ScrollViewer.VerticalOffset is then applied once, so scrolling does not double-count the shift.
        double y = headerHeight + 7 - _scroll.VerticalOffset;
        double rowSpacing = Math.Clamp(_settings.ChatMessageSpacing, 0, 30);
        foreach (UIElement child in _messages.Children)
        {
            if (child is not FrameworkElement element)
                continue;
            double rowHeight = Math.Max(element.ActualHeight, element.DesiredSize.Height);
            // The row center as a fraction of the height, from 0 at the top to 1 at the bottom. A
            // row centered at 200 of 400 gives 0.5, so with the 66 above both margins become 12 +
            // 33.
            double central = Math.Clamp((y + rowHeight / 2) / height, 0, 1);
            double leftExpansion = maxOffset * central;
            double rightExpansion = maxOffset * (1 - central);
            // With a positive skew, the left inset grows toward the bottom and the right inset
            // toward the top. A negative skew swaps them, so a top row gets a left inset of 12 +
            // 66 = 78.
            double left = 12 + (skew >= 0 ? leftExpansion : rightExpansion);
            double right = 12 + (skew >= 0 ? rightExpansion : leftExpansion);
            // Replaces the spacing margin set in RenderMessage while keeping the same bottom gap.
            element.Margin = new(left, 0, right, rowSpacing);
            y += rowHeight + rowSpacing;
        }
    }
    private static SolidColorBrush Brush(string value, string fallback, double opacity = 1)
    {
        System.Windows.Media.Color color;
        try { color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(value); }
        catch { color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(fallback); }
        // Opacity scales only the alpha channel: an alpha of 230 at 0.35 gives 80.5, which becomes
        // 80 after the cast to a byte.
        color.A = (byte)Math.Clamp(color.A * opacity, 0, 255);
        return new(color);
    }
    public void Dispose()
    {
        // Handlers are detached before the client and editor are disposed, so late events do not
        // reach this window.
        _client.MessageReceived -= Client_MessageReceived;
        _client.StatusChanged -= Client_StatusChanged;
        _shapeEditor.ShapeChanged -= UpdateMessageInsets;
        _shapeEditor.Dispose();
        _client.Dispose();
    }
}
