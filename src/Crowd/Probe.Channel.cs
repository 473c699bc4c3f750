/*
 * Serves a named pipe on a background task and hands each line it receives to the main thread. The
 * listener queues the line with a completion source and waits on it. RunCommands empties the
 * queue, answering each entry with Run's reply, and the listener writes that reply back to the
 * client. Only one client is served at a time, and each client has at most one command waiting.
 * StopChannel cancels the listener, closes the pipe and refuses anything still queued, so no
 * listener is left waiting on a reply.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;

namespace ForgePerformance.Crowd;

/// <summary>
/// The performance control channel: a named pipe "ForgePerformance" taking one command a line
/// ("Set SpawnFrameDefer false", "Chase 10 15"), answered with one line. The pipe is served on a
/// worker; the commands touch game state, so they are queued and run on the main thread in Frame.
/// </summary>
internal static partial class Probe
{
    /// <summary>
    /// Whoever dequeues an entry must complete its Reply, because the listener's await on that
    /// reply is what lets the connection go on.
    /// </summary>
    static readonly ConcurrentQueue<(string Line, TaskCompletionSource<string> Reply)> Commands = new();
    static CancellationTokenSource? _channelStop;
    static NamedPipeServerStream? _pipe;

    static void StartChannel(Action<string> error)
    {
        // The listener takes its token from the local source, so a later StartChannel that
        // replaces _channelStop does not change this listener's token.
        var stop = _channelStop = new CancellationTokenSource();
        Task.Run(() => Listen(error, stop.Token));
    }

    static void StopChannel()
    {
        // Cancelling ends WaitForConnectionAsync and the outer loop, but the ReadLineAsync of a
        // connected client is given no token.
        _channelStop?.Cancel();
        // Disposing the pipe ends a client's pending read, so the listener sees the stop.
        _pipe?.Dispose();
        while (Commands.TryDequeue(out var command)) command.Reply.TrySetResult("refused: the probe stopped");
    }

    static async Task Listen(Action<string> error, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            // One instance is allowed. If the name can't be taken, the IOException is logged and
            // the listener returns for good, so the channel stays down until it is started again.
            try { pipe = _pipe = new NamedPipeServerStream("ForgePerformance", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
            catch (IOException ex)
            {
                error("type=perf_probe_channel\tstate=failed\treason=" + ex.Message);
                return;
            }
            // A client that leaves mid-command only ends its own connection.
            try
            {
                using (pipe)
                {
                    await pipe.WaitForConnectionAsync(stop);
                    using var reader = new StreamReader(pipe);
                    using var writer = new StreamWriter(pipe) { AutoFlush = true };
                    // ReadLineAsync gives null once the client closes its end. That ends this
                    // connection, and the outer loop makes a fresh pipe for the next client.
                    while (await reader.ReadLineAsync() is { } line)
                    {
                        // RunContinuationsAsynchronously keeps the listener's continuation, the
                        // write back to the pipe, off the thread that completes the reply in
                        // RunCommands.
                        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        Commands.Enqueue((line, reply));
                        // The next line is not read until this reply is written, so one
                        // connection's commands run strictly one after another.
                        await writer.WriteLineAsync(await reply.Task);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        }
    }

    static void RunCommands()
    {
        while (Commands.TryDequeue(out var command)) command.Reply.TrySetResult(Run(command.Line));
    }

    static string Run(string line)
    {
        // "Chase  10 15" becomes ["Chase", "10", "15"], since repeated spaces are dropped; Int(1)
        // is then 10 and Word(2) is parsed as 15.0.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing argument throws FormatException, so the catch below turns it into a refusal
        // like any malformed number.
        string Word(int index) => index < words.Length ? words[index] : throw new FormatException("missing argument " + index);
        int Int(int index) => int.Parse(Word(index), NumberStyles.Integer, CultureInfo.InvariantCulture);
        try
        {
            // An empty line matches no case and gets the unknown-command reply. bool.Parse accepts
            // "true" or "false" in any case and throws FormatException for anything else.
            return (words.Length > 0 ? words[0] : "") switch
            {
                "Set" => PerformanceControl.Set(Word(1), bool.Parse(Word(2))),
                "Value" => PerformanceControl.Value(Word(1), Int(2)),
                "Workers" => PerformanceControl.Workers(Int(1)),
                "HudMask" => PerformanceControl.HudMask(),
                "Mark" => PerformanceControl.Mark(string.Join(' ', words.Skip(1))),
                "Limits" => PerformanceControl.Limits(),
                "Physics" => PerformanceControl.Physics(),
                "Chase" => PerformanceControl.Chase(Int(1), float.Parse(Word(2), NumberStyles.Float, CultureInfo.InvariantCulture)),
                "ChaseState" => PerformanceControl.ChaseState(),
                "Capture" => PerformanceControl.Capture(Int(1)),
                "CaptureState" => PerformanceControl.CaptureState(),
                "Finish" => PerformanceControl.Finish(),
                "Foreground" => PerformanceControl.Foreground(),
                "Background" => PerformanceControl.Background(),
                "Read" => PerformanceControl.Read(),
                _ => "refused: unknown command " + line,
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // An integer out of range, such as "Workers 99999999999", also lands here through
            // OverflowException.
            return "refused: bad arguments: " + ex.Message;
        }
    }
}
