// Test-only stand-in for WPF's Application.Current.Dispatcher, which the linked race context asks
// before it rebuilds its lists: WPF does not run on Linux, and the tests call it from one thread.
namespace System.Windows;

public sealed class Application
{
    public static Application Current { get; } = new();
    public Dispatcher Dispatcher { get; } = new();
}

public sealed class Dispatcher
{
    public bool CheckAccess() => true;
    public void Invoke(Action action) => action();
}
