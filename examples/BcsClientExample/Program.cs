/*
 * Runs one client session against a running data connector over HTTP. It connects, polls for init
 * data, sends one result for the session and then reports the result batches the client refused.
 * Each step's BcsResponse goes through Print, which shows the data type, the error type and the
 * data.
 */
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Interfaces;

// BCS's part against a running data connector. Argument: the service's base address.
var baseAddress = args.Length > 0 ? args[0] : BcsDataConnectorHttpClient.LocalHostUrl;
var client = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Http, "club-1", "licence-1", baseAddress);
client.IsMonitoring = true;
Print("ConnectAsync", await client.ConnectAsync());
Print("PollForInitDataAsync", await client.PollForInitDataAsync());

var result = new ResultDTO
{
    SessionGuid = "session-1", SectionLetters = "A", TableNumber = 1, RoundNumber = 1, BoardNumber = 1,
    ScoringDirection = (int)ScoringDirection.Both, PairNorthSouth = 1, PairEastWest = 1
};
Print("SendResultsAsync", await client.SendResultsAsync([result], result.SessionGuid));

var refused = client.TakeRefusedResults();
Console.WriteLine($"TakeRefusedResults: {refused.Count} batch(es)");
foreach (var batch in refused)
{
    Console.WriteLine($"  session '{batch.SessionGuid}', {batch.Results.Count} result(s): {batch.Reason}");
}

static void Print(string step, BcsResponse response)
{
    // Most data is one JSON string: print its text.
    var data = response.SerializedData is ['"', ..] ? JsonSerializer.Deserialize<string>(response.SerializedData) : response.SerializedData;
    Console.WriteLine($"{step}: DataType {response.DataType}, ErrorType {response.ErrorType}, data {data}");
}
