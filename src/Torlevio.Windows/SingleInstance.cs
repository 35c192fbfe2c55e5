using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Torlevio.Windows;

// One instance per user: a later launch shows the running one's settings, or hands it a purchase-return URL.
sealed class SingleInstance : IDisposable
{
    public static int ActivationMessage { get; } = OperatingSystem.IsWindows() ? RegisterWindowMessage("Torlevio.Windows.Activate") : 0;

    readonly Mutex mutex;
    readonly string pipeName;
    readonly CancellationTokenSource listening = new();

    public bool IsFirst { get; }

    public SingleInstance(string name)
    {
        mutex = new Mutex(true, name, out var created);
        IsFirst = created;
        pipeName = name + ".purchase-return";
    }

    public void ActivateRunning() => PostMessage(0xFFFF, ActivationMessage, 0, 0);

    public bool HandOn(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(url);
            return true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Listen(Action<string> received) => _ = Task.Run(async () =>
    {
        while (!listening.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(listening.Token);
                using var reader = new StreamReader(server);
                if (await reader.ReadLineAsync(listening.Token) is { } url) received(url);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        }
    });

    public void Dispose()
    {
        listening.Cancel();
        if (IsFirst) mutex.ReleaseMutex();
        mutex.Dispose();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
}
