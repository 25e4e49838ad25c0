/*
 * Reports the next input press seen while a wait is running. The handler attached at construction
 * completes the pending TaskCompletionSource; WaitForButtonPressAsync races it against a
 * ten-second delay and clears it afterwards, so presses outside a wait are dropped.
 */
using BridaLor.Models;

namespace BridaLor.Services;

/// <summary>
/// Waits for the next key or joystick button that GlobalInputService sees, suspended or not.
/// Null means nothing was pressed within WaitTimeout.
/// </summary>
public sealed class InputBindingService : IDisposable
{
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(10);

    private readonly GlobalInputService _input;
    private TaskCompletionSource<InputBinding?>? _pending;

    public InputBindingService(GlobalInputService input)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _input.InputPressed += Input_Pressed;
    }

    public async Task<InputBinding?> WaitForButtonPressAsync(CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so the awaiting caller does not resume inside the input
        // event handler.
        var pending = new TaskCompletionSource<InputBinding?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = pending;
        try
        {
            var finished = await Task.WhenAny(pending.Task, Task.Delay(WaitTimeout, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            return finished == pending.Task ? pending.Task.Result : null;
        }
        finally
        {
            _pending = null;
        }
    }

    private void Input_Pressed(InputBinding input)
    {
        // TrySetResult keeps the first press; later ones are ignored.
        _pending?.TrySetResult(input);
    }

    public void Dispose()
    {
        _input.InputPressed -= Input_Pressed;
    }
}
