/*
 * Sets up the data connector service for tests and gives them ways to talk to it. The database
 * path is fixed once per test run, and Create clears its data before every test, so tests share
 * one file but start empty. ServiceUser creates the service lazily and wraps each request: it
 * serializes the payload, calls the scoring-program or BCS handler, and keeps only the response.
 * RunningService starts the HTTP loop and stops it on disposal, after which BaseAddress is no
 * longer served.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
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
    /// <summary>
    /// The GUID folder keeps each run apart from others, but within one run every test uses this
    /// same file.
    /// </summary>
    public static readonly string DatabasePath = Path.Combine(Path.GetTempPath(), "quavovio-tests-" + Guid.NewGuid().ToString("N"), "dataconnector.db");

    public static DataConnectorService Create(DataConnectorConnectionMode connectionMode = DataConnectorConnectionMode.Default)
    {
        // Each service gets a newly chosen loopback port.
        var service = new DataConnectorService(DatabasePath, $"http://127.0.0.1:{FreePort()}/", connectionMode);
        using var context = new SqliteDataConnectorContext();
        // ClearData is awaited synchronously, so the database is empty before the service is
        // returned.
        context.ClearData().GetAwaiter().GetResult();
        return service;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, and stopping the listener frees it
        // again for the service to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Drives both request handlers of one service, as the program joins them. The service is created on first use.
/// </summary>
public abstract class ServiceUser
{
    private DataConnectorService _service;

    protected DataConnectorService Service
    {
        // A test can assign a service built with another connection mode before its first request;
        // otherwise the default one is created here.
        get => _service ??= TestService.Create();
        set => _service = value;
    }

    protected async Task<ScoringProgramResponse> FromScoringProgram(ScoringProgramDataConnectorCommands command, object data,
        string sessionGuid = TestEvent.SessionGuid, string clubId = "")
    {
        var request = new ScoringProgramRequest { ClubId = clubId, SessionGuid = sessionGuid, Command = command, SerializedData = Serialize(data) };
        // The handler returns a tuple, and only its first item is used.
        return (await Service.ScoringProgramRequestHandler.HandleRequest(request)).Item1;
    }

    protected async Task<BcsResponse> FromBcs(DataConnectorCommunicator.DataConnectorCommandsFromBCS command, object data,
        string sessionGuid = TestEvent.SessionGuid, string clubId = "")
    {
        var request = new BcsRequest { ClubId = clubId, SessionGuid = sessionGuid, Command = command, SerializedData = Serialize(data) };
        return (await Service.BcsRequestHandler.HandleRequest(request)).Item1;
    }

    protected async Task InitAsync(string clubId = "", string eventGuid = TestEvent.EventGuid)
    {
        var init = TestEvent.Init();
        init.EventGuid = eventGuid;
        // Init is sent with an empty session GUID. On failure, the assertion message shows the
        // response's serialized data.
        var response = await FromScoringProgram(ScoringProgramDataConnectorCommands.Init, init, "", clubId);
        Assert.True(response.DataType == DataConnectorResponseData.OK, response.SerializedData);
    }

    /// <summary>
    /// A string is passed through unchanged, so tests can send raw JSON, including malformed JSON;
    /// any other object is serialized with default System.Text.Json options.
    /// </summary>
    private static string Serialize(object data) => data as string ?? JsonSerializer.Serialize(data);
}

/// <summary>
/// The service serving HTTP until it is disposed.
/// </summary>
public sealed class RunningService : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;

    public RunningService(DataConnectorService service)
    {
        // The run is started but not awaited; DisposeAsync awaits it.
        _running = service.RunAsync(_stop.Token);
        BaseAddress = $"http://127.0.0.1:{service.HttpServer.Port}";
    }

    public string BaseAddress { get; }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first and then awaiting the run means the token source is disposed only after
        // the run has finished.
        _stop.Cancel();
        await _running;
        _stop.Dispose();
    }
}
