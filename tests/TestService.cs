using System.Net;
using System.Net.Sockets;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using Xunit;

// One temporary database serves the whole run, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BellaLin.Quavovio.DataConnector.Tests;

/// <summary>
/// Starts the data connector service as the program does, on a temporary database emptied for each test.
/// </summary>
public static class TestService
{
    public static readonly string DatabasePath = Path.Combine(Path.GetTempPath(), "quavovio-tests-" + Guid.NewGuid().ToString("N"), "dataconnector.db");

    public static DataConnectorService Create(DataConnectorConnectionMode connectionMode = DataConnectorConnectionMode.Default)
    {
        var service = new DataConnectorService(DatabasePath, $"http://127.0.0.1:{FreePort()}/", connectionMode);
        using var context = new SqliteDataConnectorContext();
        context.ClearData().GetAwaiter().GetResult();
        return service;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
