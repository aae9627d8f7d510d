using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;

namespace Draveria.Desktop;

/// <summary>
/// One process per user: the first holds an exclusive lock file in DataRoot and listens on a named
/// pipe whose name derives from DataRoot; a later launch hands its request over the pipe and exits.
/// </summary>
internal sealed class SingleInstanceManager : IDisposable
{
    private const int ConnectTimeoutMs = 2000;
    private const int MaxMessageChars = 8192;
    private readonly string _pipeName = "draveria-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(AppConfig.DataRoot.ToLowerInvariant())))[..24].ToLowerInvariant();
    private readonly CancellationTokenSource _stop = new();
    private FileStream? _lock;

    public bool TryAcquireOwnership()
    {
        if (_lock is not null) return true;
        try
        {
            Directory.CreateDirectory(AppConfig.DataRoot);
            _lock = new FileStream(Path.Combine(AppConfig.DataRoot, "instance.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
    }

    /// <summary>Hands a message to the primary process; false when none answered in time.</summary>
    public bool SignalPrimary(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            pipe.Connect(ConnectTimeoutMs);
            var bytes = Encoding.UTF8.GetBytes(message);
            pipe.Write(bytes);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            AppLog.Error("Signal the running instance", ex);
            return false;
        }
    }

    /// <summary>Each message goes to <paramref name="onMessage"/> off the UI thread.</summary>
    public void StartServer(Action<string> onMessage) => _ = Task.Run(() => ServeAsync(onMessage, _stop.Token));

    /// <summary>The first argument that is an absolute draveria: link.</summary>
    public static string? ExtractDeepLink(string[] args)
        => args.FirstOrDefault(a => Uri.TryCreate(a, UriKind.Absolute, out var uri)
            && uri.Scheme.Equals("draveria", StringComparison.OrdinalIgnoreCase));

    private async Task ServeAsync(Action<string> onMessage, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                var buffer = new char[MaxMessageChars];
                var length = await reader.ReadBlockAsync(buffer, stop);
                onMessage(new string(buffer, 0, length));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                AppLog.Error("Single-instance pipe", ex);
                try { await Task.Delay(250, stop); } catch (OperationCanceledException) { return; }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _lock?.Dispose();
        _lock = null;
    }
}
