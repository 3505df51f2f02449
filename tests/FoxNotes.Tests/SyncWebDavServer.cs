/*
 * Launches rclone as a child process that serves a fresh temp folder over WebDAV with fixed
 * credentials, and the constructor blocks until that port accepts TCP connections. Dispose stops
 * the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace FoxNotes.Tests;

/// <summary>A real WebDAV server for the sync tests: `rclone serve webdav` on a free loopback port.</summary>
public sealed class SyncWebDavServer : IDisposable
{
    public const string User = "zorro";
    public const string Password = "clave-secreta";

    private readonly Process _process;

    public SyncWebDavServer()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped so rclone can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Root = TestEnvironment.NewTempFolder("webdav");
        Url = $"http://127.0.0.1:{port}/";
        var start = new ProcessStartInfo("rclone") { RedirectStandardError = true, RedirectStandardOutput = true };
        // The config file sits in the run root beside Root, outside the served folder.
        foreach (var arg in new[] { "serve", "webdav", Root, "--addr", $"127.0.0.1:{port}", "--user", User, "--pass", Password,
                     "--config", Path.Combine(Root, "..", $"rclone-{port}.conf") })
            start.ArgumentList.Add(arg);

        _process = Process.Start(start)!;
        // Reading both redirected streams keeps the pipes drained, so rclone does not block on a
        // full buffer.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();

        for (var waited = 0; ; waited += 100)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (waited < 20_000 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Root { get; }
    public string Url { get; }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
