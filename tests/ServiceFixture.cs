using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

/// <summary>Starts the stand-in service on 127.0.0.1 and points the app's service settings at it.</summary>
public sealed class ServiceFixture : IDisposable
{
    private readonly Process process;

    public ServiceFixture()
    {
        // Binding to port 0 lets the operating system pick a free port, which is read back and
        // released for the service to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "Interchanger.Service.exe" : "Interchanger.Service"), $"--port {port}")
        {
            RedirectStandardOutput = true
        })!;
        // ReadLine blocks until the service writes its first line. Any other text, or end of
        // stream, fails the fixture.
        if (process.StandardOutput.ReadLine()?.StartsWith("Listening", StringComparison.Ordinal) != true)
            throw new InvalidOperationException("The stand-in service did not start.");
        URL = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable(WindowsServiceConstants.ServiceURLVariable, URL);
    }

    public string URL { get; }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// Test classes marked [Collection("service")] share one fixture instance, so the service starts
/// once for all of them.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
