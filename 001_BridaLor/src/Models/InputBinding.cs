namespace BridaLor.Models;

/// <summary>
/// One keyboard key or joystick button, saved with the settings. KeyboardKey is the key's name
/// (ConsoleKey naming of the Windows virtual-key code); ButtonNumber is 0-based.
/// </summary>
public sealed class InputBinding
{
    public InputBindingType Type { get; set; }
    public string KeyboardKey { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public int ButtonNumber { get; set; }

    public bool IsAssigned => Type != InputBindingType.None;

    public string DisplayName => Type switch
    {
        InputBindingType.KeyboardKey => KeyboardKey,
        InputBindingType.JoystickButton => $"{DeviceName} #{ButtonNumber + 1}",
        _ => string.Empty
    };

    public bool Matches(InputBinding? input) =>
        input is not null && IsAssigned && input.Type == Type &&
        (Type == InputBindingType.KeyboardKey
            ? string.Equals(input.KeyboardKey, KeyboardKey, StringComparison.OrdinalIgnoreCase)
            : input.ButtonNumber == ButtonNumber && string.Equals(input.DeviceName, DeviceName, StringComparison.Ordinal));

    public void Clear()
    {
        Type = InputBindingType.None;
        KeyboardKey = string.Empty;
        DeviceName = string.Empty;
        ButtonNumber = 0;
    }
}
