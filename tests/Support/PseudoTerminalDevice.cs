/*
 * Gives tests a serial port without hardware through a libc pseudo-terminal: this object owns the
 * master end and hands out the slave path as PortName. A background thread polls the master, cuts
 * incoming bytes into lines, answers each IDENTIFY and queues the rest, so a test reads written
 * lines in order with NextLine.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace BridaLor.Tests.Support;

/// <summary>
/// Plays a serial device for a test: opens a pseudo-terminal through libc, whose slave path
/// (PortName) the code under test opens as its serial port. It answers IDENTIFY with the given
/// IDENTITY line and keeps every other line it receives in Lines. Dispose closes the master, so
/// the port stops working as an unplugged device would.
/// </summary>
public sealed class PseudoTerminalDevice : IDisposable
{
    private readonly int _master;
    private readonly Thread _reader;
    private volatile bool _closed;

    public PseudoTerminalDevice(string identity)
    {
        _master = posix_openpt(2 | 0x100);
        // If opening, granting or unlocking fails, the constructor throws before any reader
        // starts.
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0) throw new IOException("No pseudo-terminal.");
        var name = new byte[128];
        ptsname_r(_master, name, name.Length);
        // ptsname_r writes a path ending in a zero byte, and the text up to that byte is the slave
        // path.
        PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // A background thread does not keep the test process alive if Dispose is never called.
        _reader = new Thread(() => Read(identity)) { IsBackground = true };
        _reader.Start();
    }

    public string PortName { get; }
    /// <summary>
    /// A public field, so Interlocked can increment it by reference from the reader thread.
    /// </summary>
    public int IdentifyCount;
    public BlockingCollection<string> Lines { get; } = new();

    /// <summary>
    /// Takes the oldest unread line, waiting up to timeoutMs; tests rely on the timeout to fail.
    /// </summary>
    public string NextLine(int timeoutMs = 2000) =>
        Lines.TryTake(out var line, timeoutMs) ? line : throw new TimeoutException($"{PortName} received nothing.");

    private void Read(string identity)
    {
        var pending = new StringBuilder();
        var buffer = new byte[256];
        var poll = new PollFd { Fd = _master, Events = 1 };
        while (!_closed)
        {
            // The 50 ms wait keeps _closed checked often. When poll reports something other than
            // the event asked for in Events, as it can while no one holds the slave, the 20 ms
            // sleep keeps the loop from spinning.
            if (Poll(ref poll, 1, 50) <= 0 || (poll.Revents & 1) == 0) { if (poll.Revents != 0) Thread.Sleep(20); continue; }
            var count = read(_master, buffer, buffer.Length);
            // Nothing read or an error: try again on the next poll.
            if (count <= 0) continue;
            pending.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
            // Bytes can arrive split or several lines at once, so pending keeps the unfinished
            // tail and each complete line is cut out with its newline; Trim also drops a carriage
            // return.
            for (var end = pending.ToString().IndexOf('\n'); end >= 0; end = pending.ToString().IndexOf('\n'))
            {
                var line = pending.ToString(0, end).Trim();
                pending.Remove(0, end + 1);
                // Only an exact IDENTIFY is answered, with the identity and a newline; every other
                // line, empty ones included, goes to Lines.
                if (line != "IDENTIFY") { Lines.Add(line); continue; }
                Interlocked.Increment(ref IdentifyCount);
                var answer = Encoding.ASCII.GetBytes(identity + "\n");
                write(_master, answer, answer.Length);
            }
        }
    }

    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        // Joining before close makes sure read never runs on a closed descriptor; the reader sees
        // the flag within one poll interval.
        _reader.Join();
        close(_master);
    }

    /// <summary>
    /// Matches the C pollfd layout: an int descriptor followed by two shorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", EntryPoint = "poll")] private static extern int Poll(ref PollFd fds, nuint count, int timeoutMs);
    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
}
