/*
 * Lists the sections of the settings page.
 */
using System.Windows.Controls;

namespace BridaLor.Views;

public enum SettingsSection
{
    General,
    Hotkeys,
    Updates
}
