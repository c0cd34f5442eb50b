using System.IO;
using System.IO.Pipes;

namespace BravaRio.Services;

/// <summary>
/// One running BravaRio per Windows user: a later start hands its URLs through a named pipe to the
/// first one and ends.
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = "BravaRio-" + Environment.UserName;
    private static Mutex? _mutex;
    private static CancellationTokenSource? _listening;

    /// <summary>True: this is the only instance. False: the URLs went to the running one.</summary>
    public static bool Claim(IReadOnlyList<string> urls)
    {
        _mutex = new Mutex(true, @"Local\" + Name, out var first);
        if (first) return true;
        _mutex.Dispose();
        _mutex = null;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The first instance listens only once its window is open; during the profile choice
            // the URLs are lost.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.Write(string.Join('\n', urls));
        }
        catch (Exception e) when (e is IOException or TimeoutException) { }
        return false;
    }

    /// <summary>Calls <paramref name="received"/> on a pool thread for each later start.</summary>
    public static void Listen(Action<IReadOnlyList<string>> received)
    {
        var cts = _listening = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(cts.Token);
                    using var reader = new StreamReader(server);
                    var text = await reader.ReadToEndAsync(cts.Token);
                    received(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (OperationCanceledException) { return; }
                catch (IOException) { await Task.Delay(500); }
            }
        });
    }

    /// <summary>Lets a new instance start (the profile-change restart calls it before App.OnExit does).</summary>
    public static void Release()
    {
        _listening?.Cancel();
        _listening = null;
        if (_mutex is null) return;
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
        _mutex = null;
    }
}
