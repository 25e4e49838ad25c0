/*
 * Provides an idle-screen editor window and a static renderer that draws idle-screen settings onto
 * a fixed-size canvas. The dialog edits the object returned by Clone, not the caller's instance.
 * Each control writes into that working copy through a setter lambda and then calls
 * RefreshPreview, which rebuilds the whole preview with DashIdleVisualFactory.Build at 800×480.
 * Save sets DialogResult to true, and the caller then reads ResultSettings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace BridaLor.Dash;

internal sealed class DashIdleScreenDialog : Window
{
    /// <summary>
    /// Working copy shared by every control handler and by the preview renderer, and also handed
    /// back to the caller.
    /// </summary>
    private readonly DashIdleScreenSettings _working;
    /// <summary>
    /// The child of this border is replaced on every refresh, so the border itself stays in the
    /// layout.
    /// </summary>
    private readonly Border _preview = new()
    {
        Background = Brushes.Black,
        BorderBrush = Brushes.DimGray,
        BorderThickness = new Thickness(1)
    };
    /// <summary>
    /// Shows the chosen file path or the default-image label, and both image buttons update it.
    /// </summary>
    private readonly TextBlock _imagePath = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.Gray,
        FontSize = 10,
        Margin = new Thickness(0, 4, 0, 8)
    };

    /// <summary>
    /// Returns the working object even after Cancel, so callers must check the dialog result before
    /// using it.
    /// </summary>
    public DashIdleScreenSettings ResultSettings => _working;

    public DashIdleScreenDialog(Window owner, DashIdleScreenSettings settings)
    {
        // Edits go to the clone, so the instance passed in is not written to by this dialog.
        _working = settings.Clone();

        Title = "Idle Screen Editor";
        Owner = owner;
        Width = 1080;
        Height = 720;
        MinWidth = 900;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Resource("CardBrush", Brushes.Black);
        Foreground = Resource("TextBrush", Brushes.White);

        Grid root = new()
        {
            Margin = new Thickness(18)
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        root.Children.Add(new TextBlock
        {
            Text = "IDLE SCREEN",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold,
            Foreground = Resource("TextBrush", Brushes.White)
        });

        Grid body = new()
        {
            Margin = new Thickness(0, 14, 0, 14)
        };
        // Fixed 330-unit control column; the star column after it gives the preview all remaining
        // width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        StackPanel controls = new()
        {
            Margin = new Thickness(0, 0, 16, 0)
        };
        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = controls
        };
        body.Children.Add(scroll);

        // The Viewbox scales the fixed 800×480 canvas uniformly to the column, keeping its aspect
        // ratio at any window size.
        _preview.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = DashIdleVisualFactory.Build(_working, 800, 480)
        };
        Grid.SetColumn(_preview, 1);
        body.Children.Add(_preview);

        AddHeading(controls, "COLORS");
        // Each Add helper gets the current value plus a lambda that writes changes back into
        // _working.
        AddColor(controls, "Background", BackgroundColors, _working.Background, value => _working.Background = value);
        AddColor(controls, "Text and numbers", ForegroundColors, _working.Foreground, value => _working.Foreground = value);

        AddHeading(controls, "IMAGE / LOGO");
        AddCheck(controls, "Show image", _working.ShowImage, value => _working.ShowImage = value);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal
        };
        Button selectImage = new()
        {
            Content = "SELECT IMAGE",
            MinWidth = 120,
            Margin = new Thickness(0, 4, 6, 2)
        };
        Button resetImage = new()
        {
            Content = "DEFAULT LOGO",
            MinWidth = 120,
            Margin = new Thickness(0, 4, 0, 2)
        };
        selectImage.Click += SelectImage_Click;
        // An empty ImagePath makes LoadImage fall back to the bundled image; ShowImage is left as
        // it is.
        resetImage.Click += (_, _) =>
        {
            _working.ImagePath = string.Empty;
            _imagePath.Text = "Default white Calnevo logo";
            RefreshPreview();
        };
        buttons.Children.Add(selectImage);
        buttons.Children.Add(resetImage);
        controls.Children.Add(buttons);
        // Uses the same whitespace test as LoadImage, so the label matches what the preview
        // renders.
        _imagePath.Text = string.IsNullOrWhiteSpace(_working.ImagePath) ? "Default white Calnevo logo" : _working.ImagePath;
        controls.Children.Add(_imagePath);
        // Slider ranges follow the 800×480 canvas; Build clamps positions again when rendering.
        AddSlider(controls, "Image X", 0, 800, _working.ImageX, value => _working.ImageX = value);
        AddSlider(controls, "Image Y", 0, 480, _working.ImageY, value => _working.ImageY = value);
        // The lower bound of 40 matches the minimum width Build enforces.
        AddSlider(controls, "Image size", 40, 800, _working.ImageWidth, value => _working.ImageWidth = value);

        AddHeading(controls, "TEXT");
        AddCheck(controls, "Show text", _working.ShowText, value => _working.ShowText = value);
        AddTextBox(controls, _working.Text, value => _working.Text = value);
        AddSlider(controls, "Text X", 0, 800, _working.TextX, value => _working.TextX = value);
        AddSlider(controls, "Text Y", 0, 480, _working.TextY, value => _working.TextY = value);
        // Build clamps font sizes to 8–160, so the 160 number maximum is the renderer's limit.
        AddSlider(controls, "Text size", 8, 120, _working.TextFontSize, value => _working.TextFontSize = value);

        AddHeading(controls, "NUMBER");
        AddCheck(controls, "Show number", _working.ShowNumber, value => _working.ShowNumber = value);
        AddTextBox(controls, _working.Number, value => _working.Number = value);
        AddSlider(controls, "Number X", 0, 800, _working.NumberX, value => _working.NumberX = value);
        AddSlider(controls, "Number Y", 0, 480, _working.NumberY, value => _working.NumberY = value);
        AddSlider(controls, "Number size", 8, 160, _working.NumberFontSize, value => _working.NumberFontSize = value);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // IsCancel lets Escape or this button close the window without setting DialogResult to
        // true.
        Button cancel = new()
        {
            Content = "CANCEL",
            MinWidth = 100,
            IsCancel = true
        };
        Button save = new()
        {
            Content = "SAVE",
            MinWidth = 100,
            IsDefault = true,
            Background = Resource("AccentBrush", Brushes.Red)
        };
        save.Click += (_, _) =>
        {
            // A true DialogResult is the signal that the caller should take ResultSettings.
            DialogResult = true;
            Close();
        };
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// Value strings are parsed by ColorConverter in the renderer, and Name is what the combo box
    /// shows.
    /// </summary>
    private static readonly ColorOption[] BackgroundColors =
    [
        new("Black", "#FF000000"),
        new("Control Black", "#FF101010"),
        new("Graphite", "#FF1B1B1B"),
        new("Red", "#FFFF0000")
    ];

    private static readonly ColorOption[] ForegroundColors =
    [
        new("White", "#FFFFFFFF"),
        new("Control White", "#FFF4F6F8"),
        new("Red", "#FFFF0000"),
        new("Green", "#FF43C778"),
        new("Yellow", "#FFFFC247")
    ];

    /// <summary>
    /// Cancelling the file dialog leaves everything unchanged; a chosen file also turns ShowImage
    /// on so it appears in the preview.
    /// </summary>
    private void SelectImage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Select idle screen image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*"
        };
        // ShowDialog returns a nullable bool, and only an explicit true continues.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _working.ImagePath = dialog.FileName;
        _working.ShowImage = true;
        _imagePath.Text = dialog.FileName;
        RefreshPreview();
    }

    /// <summary>
    /// Adds a labelled combo box, preselects the stored color and writes the Value of each new
    /// choice back through the setter.
    /// </summary>
    private void AddColor(Panel panel, string label, IEnumerable<ColorOption> colors, string current, Action<string> setter)
    {
        panel.Children.Add(Caption(label));
        ComboBox combo = new()
        {
            ItemsSource = colors,
            Margin = new Thickness(0, 3, 0, 8),
            MinHeight = 34
        };
        // Matching ignores case, so "#ff000000" selects Black. An unknown value shows the first
        // option, but _working keeps its own value until the user picks one, because the handler
        // is attached afterwards. An empty list would make First throw.
        combo.SelectedItem = colors.FirstOrDefault(x => x.Value.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? colors.First();
        combo.SelectionChanged += (_, _) =>
        {
            // The type pattern skips a null selection.
            if (combo.SelectedItem is ColorOption option)
            {
                setter(option.Value);
                RefreshPreview();
            }
        };
        panel.Children.Add(combo);
    }

    private void AddCheck(Panel panel, string label, bool current, Action<bool> setter)
    {
        CheckBox check = new()
        {
            Content = label,
            IsChecked = current,
            Foreground = Resource("TextBrush", Brushes.White),
            Margin = new Thickness(0, 3, 0, 7)
        };
        // Checked and Unchecked are handled separately; the box is two-state by default, so no
        // third state reaches the setter.
        check.Checked += (_, _) =>
        {
            setter(true);
            RefreshPreview();
        };
        check.Unchecked += (_, _) =>
        {
            setter(false);
            RefreshPreview();
        };
        panel.Children.Add(check);
    }

    private void AddTextBox(Panel panel, string current, Action<string> setter)
    {
        TextBox box = new()
        {
            Text = current,
            MinHeight = 34,
            Margin = new Thickness(0, 2, 0, 7)
        };
        // Every keystroke updates the setting and rebuilds the preview.
        box.TextChanged += (_, _) =>
        {
            setter(box.Text);
            RefreshPreview();
        };
        panel.Children.Add(box);
    }

    /// <summary>
    /// The caption is formatted with "0", so 123.6 shows as "124", while the setter receives the
    /// unrounded double.
    /// </summary>
    private void AddSlider(Panel panel, string label, double min, double max, double current, Action<double> setter)
    {
        TextBlock caption = Caption($"{label}: {current:0}");
        panel.Children.Add(caption);
        Slider slider = new()
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(current, min, max),
            TickFrequency = 1,
            Margin = new Thickness(0, 1, 0, 7)
        };
        slider.ValueChanged += (_, _) =>
        {
            setter(slider.Value);
            caption.Text = $"{label}: {slider.Value:0}";
            RefreshPreview();
        };
        panel.Children.Add(slider);
    }

    /// <summary>
    /// Discards the old canvas and renders a new one from _working, so every setting shows up
    /// without per-element updates.
    /// </summary>
    private void RefreshPreview()
    {
        _preview.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = DashIdleVisualFactory.Build(_working, 800, 480)
        };
    }

    private static void AddHeading(Panel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Resource("AccentBrush", Brushes.Red),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 7)
        });
    }

    private static TextBlock Caption(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Resource("SubTextBrush", Brushes.Gray),
            FontSize = 10
        };
    }

    /// <summary>
    /// Returns the fallback when there is no current Application, when the key is missing, or when
    /// the resource is not a Brush.
    /// </summary>
    private static Brush Resource(string key, Brush fallback)
    {
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }

    private sealed record ColorOption(string Name, string Value)
    {
        /// <summary>
        /// Lets the combo box display Name without an item template.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}

internal static class DashIdleVisualFactory
{
    /// <summary>
    /// Loads the font from the application's pack resources; the part after '#' is the family name.
    /// </summary>
    private static readonly FontFamily DashFont = new(new Uri("pack://application:,,,/"), "./Fonts/#Oxanium");

    /// <summary>
    /// Elements are added as image, then text, then number, so later ones draw on top. ClipToBounds
    /// hides anything past the canvas edges.
    /// </summary>
    public static Canvas Build(DashIdleScreenSettings settings, double width, double height)
    {
        Canvas canvas = new()
        {
            Width = width,
            Height = height,
            Background = Parse(settings.Background, Brushes.Black),
            ClipToBounds = true
        };

        if (settings.ShowImage)
        {
            Image image = new()
            {
                Source = LoadImage(settings.ImagePath),
                Width = Math.Clamp(settings.ImageWidth, 40, width),
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // Height over width of the bitmap: a 1000×500 image at width 300 gives ratio 0.5 and
            // height 150. If loading failed, the source is null and 0.25 is used.
            double ratio = image.Source is BitmapSource source && source.PixelWidth > 0 ? (double)source.PixelHeight / source.PixelWidth : 0.25;
            // Height is capped at the canvas height even when that distorts the requested width.
            image.Height = Math.Min(height, image.Width * ratio);
            // Clamping to [-size, canvas size] keeps the image at most one full size off-canvas: X
            // of -500 with width 300 becomes -300.
            Canvas.SetLeft(image, Math.Clamp(settings.ImageX, -image.Width, width));
            Canvas.SetTop(image, Math.Clamp(settings.ImageY, -image.Height, height));
            canvas.Children.Add(image);
        }

        // Whitespace-only text is not drawn, even when ShowText is on.
        if (settings.ShowText && !string.IsNullOrWhiteSpace(settings.Text))
        {
            AddText(canvas, settings.Text, settings.TextX, settings.TextY, settings.TextFontSize, settings.Foreground);
        }

        if (settings.ShowNumber && !string.IsNullOrWhiteSpace(settings.Number))
        {
            AddText(canvas, settings.Number, settings.NumberX, settings.NumberY, settings.NumberFontSize, settings.Foreground);
        }

        return canvas;
    }

    /// <summary>
    /// Adds one text block in the shared foreground color, with font size clamped to 8–160 and
    /// position limited to ±canvas width and height.
    /// </summary>
    private static void AddText(Canvas canvas, string value, double x, double y, double size, string foreground)
    {
        TextBlock text = new()
        {
            Text = value,
            Foreground = Parse(foreground, Brushes.White),
            FontFamily = DashFont,
            FontWeight = FontWeights.SemiBold,
            FontSize = Math.Clamp(size, 8, 160)
        };
        Canvas.SetLeft(text, Math.Clamp(x, -canvas.Width, canvas.Width));
        Canvas.SetTop(text, Math.Clamp(y, -canvas.Height, canvas.Height));
        canvas.Children.Add(text);
    }

    /// <summary>
    /// Returns null on any failure, such as a relative path that makes the absolute Uri constructor
    /// throw or a file that cannot be decoded. The Image then shows nothing.
    /// </summary>
    private static ImageSource? LoadImage(string path)
    {
        try
        {
            Uri uri = string.IsNullOrWhiteSpace(path)
                ? new Uri("pack://application:,,,/Assets/calnevologo.png", UriKind.Absolute)
                : new Uri(path, UriKind.Absolute);
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so no stream stays open after this
            // method returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = uri;
            image.EndInit();
            // Freezing makes the bitmap immutable and usable from other threads.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts anything ColorConverter understands, such as "#AARRGGBB" strings or named colors.
    /// Any exception during conversion returns the fallback brush.
    /// </summary>
    private static Brush Parse(string value, Brush fallback)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }
        catch
        {
            return fallback;
        }
    }
}
