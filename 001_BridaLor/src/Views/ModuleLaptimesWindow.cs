using System.Windows;

namespace BridaLor.Views;

/// <summary>
/// Opens the lap-times window of the view that holds the focused car, for the given session; the
/// view builds the window and closes it when the session changes.
/// </summary>
public static class ModuleLaptimesWindow
{
    public interface IOwner { void OpenLapHistory(string session); }

    public static void Open(FrameworkElement owner, string session) => (owner as IOwner)?.OpenLapHistory(session);
}
