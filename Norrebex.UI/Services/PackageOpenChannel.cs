using System.IO.Pipes;
using System.Text;

namespace Norrebex.UI.Services;

/// <summary>
/// A named pipe that hands package-file paths from the shell-integration
/// launcher to the already-running app. The name is per user, so two
/// users' instances stay independent.
///
/// One writer per open: the launcher sends a single UTF-8 line with the
/// resolved path and exits immediately — no ack. Server connections are
/// accepted sequentially, and a new server instance is opened as soon as
/// a writer has connected.
/// </summary>
internal static class PackageOpenChannel
{
    /// <summary>
    /// Different users get different names, so their instances never share a channel.
    /// </summary>
    internal static string PipeName => "NorrebexApp-Open-" + Environment.UserName;

    /// <summary>
    /// The path line's length ceiling: the maximum NTFS path length. A
    /// longer "line" is a protocol violation — the launcher writes exactly
    /// one short line — and a healthy exchange never exceeds it.
    /// </summary>
    internal const int MaxPathChars = 32_767;

    /// <summary>
    /// Sends one path and disconnects. False when no server accepts within
    /// <paramref name="timeout"/> — the caller then spawns a server
    /// process and retries.
    /// </summary>
    internal static bool TrySend(string pipeName, string path, TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.Out);
            // The millisecond count is truncated to int; a zero timeout fails at once unless a
            // server instance is already waiting.
            client.Connect((int)timeout.TotalMilliseconds);

            using var writer = new StreamWriter(client);
            // Disposing the writer flushes the line before the pipe closes; the launcher waits for
            // no reply.
            writer.WriteLine(path);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Bounds the read, not just its length: a fast loop of
    /// connect-and-disconnect clients (short or long lines, or none at all)
    /// must not be able to starve real launchers of a turn.
    /// </summary>
    internal static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One line, rejected when too long: the terminator check stops the
    /// read at the first newline, and the length cap keeps a line written
    /// without one from accumulating without bound.
    /// </summary>
    internal static string? RejectOverlong(string line) => line.Length > MaxPathChars ? null : line;

    /// <summary>
    /// Accepts writers and reports each path; a client that never reaches
    /// end-of-line within <see cref="ReadTimeout"/> is dropped, so a slow
    /// client must not stall the accept loop. Completes at once when
    /// first-instance exclusivity cannot be claimed (the pipe name is taken
    /// by another process), and when <paramref name="cancel"/> fires.
    /// </summary>
    internal static Task ListenAsync(
        string pipeName, Action<string> onPath, CancellationToken cancel)
        => Task.Run(async () =>
        {
            NamedPipeServerStream next;
            // The first instance is created with FirstPipeInstance, so this throws when any
            // process already holds the name. Off Windows the pipe is a socket file that a run
            // ending without closing it leaves behind, and FirstPipeInstance fails on that file;
            // there the single-instance mutex alone keeps the name to one process.
            try { next = Listen(pipeName, first: OperatingSystem.IsWindows()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return; // another instance already owns the pipe name
            }

            while (true)
            {
                using var server = next;
                var served = await ServeOneAsync(
                    server, onPath, cancel,
                    () => next = Listen(pipeName, first: false));
                // Only cancellation ends the loop; failed connections and rejected lines still
                // yield true and the next instance is served.
                if (served is null) break;
            }
        });

    /// <summary>
    /// One connection's turn; null means cancelled (stop listening).
    /// </summary>
    internal static async Task<bool?> ServeOneAsync(
        NamedPipeServerStream server, Action<string> onPath,
        CancellationToken cancel, Action listenAgain,
        TimeSpan? readTimeout = null)
    {
        try { await server.WaitForConnectionAsync(cancel); }
        catch (OperationCanceledException) { return null; }
        catch (IOException) { listenAgain(); return true; }
        // Opens the next instance before reading, so another launcher can connect while this
        // client's line is still pending.
        listenAgain();

        string? line;
        using (var timeout = new CancellationTokenSource(readTimeout ?? ReadTimeout))
        {
            try
            {
                line = await ReadPathAsync(server, timeout.Token);
            }
            catch (OperationCanceledException) { return true; }
        }
        // Empty or whitespace lines, including a client that sends nothing, are ignored rather
        // than reported.
        if (!string.IsNullOrWhiteSpace(line))
            onPath(line);
        return true;
    }

    /// <summary>
    /// First line of a connection, capped at <see cref="MaxPathChars"/> +
    /// 1: a line reaching the cap's end without a terminator is no path,
    /// and the buffer never grows past the longest path Windows itself
    /// accepts.
    /// </summary>
    private static async Task<string?> ReadPathAsync(
        Stream stream, CancellationToken cancel)
    {
        using var reader = new StreamReader(stream);
        var line = new StringBuilder();
        var buffer = new char[1024];
        // The loop stops once more than MaxPathChars + 1 chars have gathered without a newline, so
        // the buffer stays bounded near 33K chars.
        while (line.Length <= MaxPathChars + 1)
        {
            var n = await reader.ReadAsync(buffer, cancel);
            // A sender that closes without a newline still delivers its text, subject to the same
            // length cap.
            if (n == 0) return RejectOverlong(line.ToString()); // EOF: whatever preceded it
            var end = Array.IndexOf(buffer, '\n', 0, n);
            if (end >= 0)
            {
                line.Append(buffer, 0, end);
                // A CRLF terminator leaves '\r' before the newline; it is trimmed before the
                // length check, so "C:\a.pkg\r\n" yields "C:\a.pkg".
                return RejectOverlong(line.ToString().TrimEnd('\r'));
            }
            line.Append(buffer, 0, n);
        }
        return null; // an unterminated line: over the cap
    }

    /// <summary>
    /// <paramref name="first"/> claims name exclusivity with the
    /// first-pipe-instance option: creation fails when a pipe with the same
    /// name already exists, so a different process can never inherit this
    /// first-instance role. Later instances pass no such option and join
    /// quietly.
    /// </summary>
    private static NamedPipeServerStream Listen(string pipeName, bool first)
        => new NamedPipeServerStream(
            pipeName,
            PipeDirection.In,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous
            | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None));
}
