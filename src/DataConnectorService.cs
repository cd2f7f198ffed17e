/*
 * Sets up the data connector. The constructor points the shared database path at the given file,
 * creates its folder and schema, then builds the two request handlers and the HTTP server for BCS.
 * RunAsync starts the HTTP server and, on Windows, background loops that keep one named-pipe
 * server listening for each client side. Both handlers get context factories and one shared
 * semaphore, so they hold it one at a time.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio3.Infrastructure.Interfaces;

namespace BellaLin.Quavovio.DataConnectorClasses;

/// <summary>
/// The data connector service: its database, its two request handlers sharing one gate, the HTTP server for BCS and,
/// on Windows, the named-pipe servers for BCS and the scoring program.
/// </summary>
public sealed class DataConnectorService
{
    public const string ScoringProgramPipeName = "BellaLin.Quavovio.DataConnector.ScoringProgram";

    public DataConnectorService(string databasePath, string httpPrefix, DataConnectorConnectionMode connectionMode)
    {
        // Set before any context is created; GetFullPath resolves a relative path against the
        // current directory.
        DataConnectorCommunicator.FullDatabasePath = Path.GetFullPath(databasePath);
        // SQLite does not create missing folders; CreateDirectory does nothing when the folder
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DataConnectorCommunicator.FullDatabasePath)!);
        using (var context = new SqliteDataConnectorContext())
        {
            // Creates the database and its schema if they do not exist yet; it does not migrate an
            // existing one.
            context.Database.EnsureCreated();
        }
        // Raised only after the schema exists.
        DataConnectorStartupState.DbReady = true;

        var sharedSemaphore = new SemaphoreSlim(1, 1);
        BcsRequestHandler = new BcsRequestHandler(() => new SqliteDataConnectorContext(), () => new SqliteDataConnectorContext(),
            connectionMode, sharedSemaphore);
        ScoringProgramRequestHandler = new ScoringProgramRequestHandler(() => new SqliteDataConnectorContext(),
            () => new SqliteDataConnectorContext(), connectionMode, sharedSemaphore);
        HttpServer = new BcsDataConnectorHttpServer(httpPrefix, BcsRequestHandler);
    }

    public BcsRequestHandler BcsRequestHandler { get; }

    public ScoringProgramRequestHandler ScoringProgramRequestHandler { get; }

    public BcsDataConnectorHttpServer HttpServer { get; }

    /// <summary>
    /// Serves until the token is cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        HttpServer.Start();
        if (OperatingSystem.IsWindows())
        {
            // The BCS pipe uses the client's PipeName constant, so both sides agree on the name.
            RunPipeServers(() => new RequestHandlerPipeServer<DataConnectorCommunicator.DataConnectorCommandsFromBCS, BcsRequest, BcsResponse>(
                BcsDataConnectorPipeClient.PipeName, "BCS", BcsRequestHandler,
                new BcsResponseCreator("", DataConnectorCommunicator.DataConnectorCommandsFromBCS.None, DataConnectorResponseData.Error),
                BcsRequestHandler.WriteToConsole), cancellationToken);
            RunPipeServers(() => new RequestHandlerPipeServer<ScoringProgramDataConnectorCommands, ScoringProgramRequest, ScoringProgramResponse>(
                ScoringProgramPipeName, "Scoring program", ScoringProgramRequestHandler,
                new ScoringProgramResponseCreator("", ScoringProgramDataConnectorCommands.None, DataConnectorResponseData.Error),
                ScoringProgramRequestHandler.WriteToConsole), cancellationToken);
        }
        else
        {
            Console.WriteLine("The named-pipe servers need Windows: BCS is served over HTTP only.");
        }
        // The caller awaits only the HTTP server; the pipe loops run on their own and end with the
        // token.
        return HttpServer.RunAsync(cancellationToken);
    }

    // A fresh server takes over each time its client disconnects.
    private static void RunPipeServers<TCommand, TRequest, TResponse>(Func<RequestHandlerPipeServer<TCommand, TRequest, TResponse>> create,
        CancellationToken cancellationToken)
        where TCommand : Enum
        where TRequest : class
        where TResponse : class, new()
    {
        Task.Run(async () =>
        {
            // Checked between servers, so a cancelled token ends the loop once the current server
            // returns.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var server = create();
                    // Disposing the server on cancellation breaks a RunAsync that is still waiting
                    // for a client; the registration ends with the pass.
                    using var registration = cancellationToken.Register(server.Dispose);
                    await server.RunAsync();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Pipe server failed: {e.Message}");
                    // The pause keeps a failure that repeats from spinning the loop.
                    await Task.Delay(1000);
                }
            }
        });
    }
}
