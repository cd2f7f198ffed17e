/*
 * Starts the data connector service from up to three optional arguments and runs it until Ctrl+C
 * cancels the token given to RunAsync.
 */
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio3.Infrastructure.Interfaces;

// Arguments: [database file] [HTTP prefix] [connection mode: Default or Multiclub]
var databasePath = args.Length > 0 ? args[0] : DataConnectorCommunicator.FullDatabasePath;
// The default prefix is the local-host base URL with a trailing slash added.
var httpPrefix = args.Length > 1 ? args[1] : BcsDataConnectorHttpClient.LocalHostUrl + "/";
// Parsing ignores case, so "multiclub" is accepted; an unknown name throws before the service is
// created.
var connectionMode = args.Length > 2 ? Enum.Parse<DataConnectorConnectionMode>(args[2], true) : DataConnectorConnectionMode.Default;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the event stops the process from ending at once, so RunAsync can see the
    // cancelled token and return.
    e.Cancel = true;
    stop.Cancel();
};
var service = new DataConnectorService(databasePath, httpPrefix, connectionMode);
Console.WriteLine($"Quavovio data connector ({connectionMode}): database '{DataConnectorCommunicator.FullDatabasePath}', BCS over HTTP at {httpPrefix}. Ctrl+C stops it.");
await service.RunAsync(stop.Token);
