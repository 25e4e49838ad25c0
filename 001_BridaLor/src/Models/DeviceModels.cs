/*
 * Declares the app's top-level sections and the kinds of input binding.
 */
using DrawingColor = System.Drawing.Color;

namespace BridaLor.Models;

public enum AppSection
{
    Calnevo,
    Team
}

public enum InputBindingType
{
    None,
    JoystickButton,
    KeyboardKey
}
