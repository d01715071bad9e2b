/*
 * Base for the host tests. Each test instance loads fresh data from data.json, Start picks a free
 * loopback port, sets BankFeedGatewayUrl to it and starts ExampleHost, and Dispose stops what
 * Start returned. Tests must not run in parallel because that environment variable is shared by
 * the whole process.
 */
using Microsoft.AspNetCore.Builder;
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    protected readonly HostData Data = ExampleHost.Load("data.json");
    private WebApplication _gateway;

    protected void Start()
    {
        UseFreePort();
        _gateway = ExampleHost.Start(Data);
    }

    protected static string UseFreePort()
    {
        // Port 0 makes the OS choose a free port, and the listener stops at once so that port can
        // be bound again.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        Environment.SetEnvironmentVariable("BankFeedGatewayUrl", url);
        return url;
    }

    public void Dispose() => _gateway?.StopAsync().GetAwaiter().GetResult();
}
