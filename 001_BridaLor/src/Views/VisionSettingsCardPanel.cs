using System.Windows.Controls;

namespace BridaLor.Views;

/// <summary>Stacks the setting cards of the Vision page's settings column.</summary>
public sealed class VisionSettingsCardPanel : StackPanel
{
}
