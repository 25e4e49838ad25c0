/*
 * Turns global input presses into static-wind actions on WindController: toggle, more power and
 * less power. Bindings are copied from the controller's settings on Start and on RefreshBindings,
 * and a null binding becomes an empty one.
 */
using BridaLor.Models;
using BridaLor.Services;

namespace BridaLor.Wind;

/// <summary>
/// Applies the static-wind toggle, increase and decrease bindings of WindSettings while the hub
/// runs. RefreshBindings rereads them after a page changed one. StateChanged is raised on the input
/// thread after a binding acted.
/// </summary>
public sealed class WindHotkeyService : IDisposable
{
    private readonly GlobalInputService _input;
    private readonly WindController _windController;
    private InputBinding _toggleBinding = new();
    private InputBinding _increaseBinding = new();
    private InputBinding _decreaseBinding = new();
    private bool _isStarted;

    public WindHotkeyService(GlobalInputService input, WindController windController)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _windController = windController ?? throw new ArgumentNullException(nameof(windController));
    }

    public event Action? StateChanged;

    public void Start()
    {
        // Start subscribes only once; further calls do nothing until Dispose resets the flag.
        if (_isStarted)
        {
            return;
        }

        _isStarted = true;
        RefreshBindings();
        _input.InputPressed += Input_Pressed;
    }

    public void RefreshBindings()
    {
        var settings = _windController.Settings;
        _toggleBinding = settings.StaticToggleBinding ?? new InputBinding();
        _increaseBinding = settings.StaticIncreaseBinding ?? new InputBinding();
        _decreaseBinding = settings.StaticDecreaseBinding ?? new InputBinding();
    }

    private void Input_Pressed(InputBinding input)
    {
        if (_input.IsSuspended)
        {
            return;
        }

        // Only the first matching binding acts, and StateChanged fires only when one did.
        if (_toggleBinding.Matches(input))
        {
            _windController.ToggleStaticWind();
        }
        else if (_increaseBinding.Matches(input))
        {
            _windController.IncreaseStaticPower();
        }
        else if (_decreaseBinding.Matches(input))
        {
            _windController.DecreaseStaticPower();
        }
        else
        {
            return;
        }

        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        _input.InputPressed -= Input_Pressed;
        // Resetting the flag lets a later Start subscribe again.
        _isStarted = false;
    }
}
