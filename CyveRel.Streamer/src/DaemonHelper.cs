/*
 * Connects to a local daemon over a named pipe and sends one-byte operation codes, waiting for a
 * one-byte reply to each.
 */
using System.IO.Pipes;
using System.Text.Json;
using CoreFoundation;

namespace CyveRel.Streamer;

public static class DaemonHelper
{
    public static async Task<NamedPipeClientStream> ConnectAsync()
    {
        string tempDir = Environment.GetEnvironmentVariable("TMPDIR");

        NamedPipeClientStream pipe;

        try
        {
            // On Unix, .NET builds the pipe's socket path from the temp directory, so TMPDIR is
            // pointed at /tmp while the stream is created. The finally block puts the old value
            // back even if the constructor throws.
            Environment.SetEnvironmentVariable("TMPDIR", "/tmp");
            pipe = new NamedPipeClientStream(".", "CyveRel.Daemon", PipeDirection.InOut);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tempDir);
        }

        // A connection that takes longer than 3000 ms throws OperationCanceledException; the
        // stream is disposed before the exception is rethrown.
        using (CancellationTokenSource cts = new CancellationTokenSource(3000))
        {
            try
            {
                await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        return pipe;
    }

    public static async Task ExecuteAsync(DaemonOperation operation)
    {
        using NamedPipeClientStream pipe = await ConnectAsync().ConfigureAwait(false);

        Execute(pipe, operation);
    }

    public static void Execute(NamedPipeClientStream pipe, DaemonOperation operation)
    {
        pipe.WriteByte((byte)operation);
        // Blocks until the daemon sends a byte; its value, or -1 at end of stream, is discarded.
        pipe.ReadByte(); // ack
    }
}
