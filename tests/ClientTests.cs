/*
 * Checks the client side that the scoring program uses. BcsDataConnectorClientProvider picks a
 * client for each DataConnectorConnectionMode. The HTTP client's sending, refused batches and
 * retries are driven against a RunningService wrapped around the inherited Service, or against a
 * free port where nothing listens. Tests that send results go through the HttpClient helper, so
 * each sees only the refused batches its own sends produced.
 */
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using Xunit;

namespace BellaLin.Quavovio.DataConnector.Tests;

public class ClientTests : ServiceUser
{
    [Fact]
    public void PipeModeGivesThePipeClient()
    {
        // Assert.Same checks reference identity: pipe mode hands out the one static Instance.
        Assert.Same(BcsDataConnectorPipeClient.Instance, BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Pipe, "club", "licence"));
    }

    [Fact]
    public void HttpModeGivesTheHttpClientAtTheBaseAddress()
    {
        // The address is given with a trailing slash, while UrlRoot is expected without it.
        var client = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Http, "club", "licence", "http://127.0.0.1:5781/");

        Assert.Equal("http://127.0.0.1:5781", Assert.IsType<BcsDataConnectorHttpClient>(client).UrlRoot);
        // Local-host mode takes no address and is expected to use the LocalHostUrl constant.
        var localHost = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.HttpLocalHost, "club", "licence");
        Assert.Equal(BcsDataConnectorHttpClient.LocalHostUrl, Assert.IsType<BcsDataConnectorHttpClient>(localHost).UrlRoot);
    }

    [Fact]
    public void LocalHostModeSetsTheLocalHostFlagAndTheCloudModeClearsIt()
    {
        BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.HttpLocalHost, "club", "licence");
        // UseLocalHost is static, so it is read right after the first call, before the Azure-mode
        // call can change it.
        var localHost = BcsDataConnectorHttpClient.UseLocalHost;
        BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.HttpAzure, "club", "licence");

        Assert.Equal((true, false), (localHost, BcsDataConnectorHttpClient.UseLocalHost));
    }

    [Fact]
    public void NoneModeGivesTheEmptyClient()
    {
        Assert.IsType<EmptyBcsDataConnectorClient>(BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.None, "club", "licence"));
    }

    [Fact]
    public async Task RefusedBatchIsTakenOnceAndDoesNotBlockTheNextSend()
    {
        await using var running = new RunningService(Service);
        var client = HttpClient(running.BaseAddress);

        // No InitAsync here, so no movement is stored and the service refuses the batch with a
        // LogicalError.
        var refused = await client.SendResultsAsync([Board(1)], TestEvent.SessionGuid);
        // TakeRefusedResults removes what it returns. The second send's list holds only board 2,
        // and the final call finds nothing.
        var taken = client.TakeRefusedResults();
        var next = await client.SendResultsAsync([Board(2)], TestEvent.SessionGuid);
        var takenNext = client.TakeRefusedResults();

        Assert.Equal(DataConnectorResponseData.Error, refused.DataType);
        Assert.Equal(ErrorType.LogicalError, refused.ErrorType);
        var batch = Assert.Single(taken);
        Assert.StartsWith("No movement is stored for session 'session-1', section 'A'", batch.Reason);
        Assert.Equal(1, Assert.Single(batch.Results).BoardNumber);
        Assert.Equal(DataConnectorResponseData.Error, next.DataType);
        Assert.Equal(2, Assert.Single(Assert.Single(takenNext).Results).BoardNumber);
        Assert.Empty(client.TakeRefusedResults());
    }

    [Fact]
    public async Task ResultIsAcceptedAfterInitAndNothingIsLeftToRetry()
    {
        await using var running = new RunningService(Service);
        var client = HttpClient(running.BaseAddress);
        // InitAsync stores the test event's movement, so the board refused in the previous test is
        // accepted here.
        await InitAsync();

        var sent = await client.SendResultsAsync([Board(1)], TestEvent.SessionGuid);
        var retry = await client.RetrySendEnqueuedResults();

        Assert.True(sent.DataType == DataConnectorResponseData.ConnectionData, sent.SerializedData);
        // The message is a JSON-serialized string, hence the quotes inside the expected value.
        Assert.Equal("\"1 result were sent to the scoring program queue.\"", sent.SerializedData);
        Assert.Equal(DataConnectorResponseData.ConnectionData, retry.DataType);
        // With nothing queued, the retry still answers ConnectionData, with an empty payload.
        Assert.Equal("", retry.SerializedData);
        Assert.Empty(client.TakeRefusedResults());
    }

    [Fact]
    public async Task ResultsOfTwoSessionsAreSentAsOneBatchPerSession()
    {
        await using var running = new RunningService(Service);
        var client = HttpClient(running.BaseAddress);
        await InitAsync();
        var otherSession = Board(2);
        // Only session-1 has a movement after InitAsync. The session-2 result must therefore
        // travel in its own batch for it alone to be refused.
        otherSession.SessionGuid = "session-2";

        await client.SendResultsAsync([Board(1), otherSession], TestEvent.SessionGuid);

        var refused = Assert.Single(client.TakeRefusedResults());
        Assert.Equal(("session-2", 2), (refused.SessionGuid, Assert.Single(refused.Results).BoardNumber));
        using var context = new SqliteDataConnectorContext();
        // The stored row's Data holds the accepted batch as a JSON list of ResultDTO, here board 1
        // only.
        var filed = JsonSerializer.Deserialize<List<ResultDTO>>(Assert.Single(await context.GetNewResultsFromBcs(TestEvent.SessionGuid, false)).Data);
        Assert.Equal(1, Assert.Single(filed).BoardNumber);
    }

    [Fact]
    public async Task HttpClientAnswersAnErrorWhenNothingListens()
    {
        // TestService.FreePort gives a port with no listener, so the poll comes back as a
        // NoConnection response rather than throwing.
        var client = HttpClient($"http://127.0.0.1:{TestService.FreePort()}");

        var poll = await client.PollForInitDataAsync();

        Assert.Equal(DataConnectorResponseData.Error, poll.DataType);
        Assert.Equal(ErrorType.NoConnection, poll.ErrorType);
    }

    [Fact]
    public async Task ResultSentWhileNothingListensIsKeptAndSentOnRetry()
    {
        var client = HttpClient($"http://127.0.0.1:{TestService.FreePort()}");
        // This send fails with NoConnection, yet the result is kept by the client instead of
        // landing in the refused list.
        var unsent = await client.SendResultsAsync([Board(1)], TestEvent.SessionGuid);
        await using var running = new RunningService(Service);
        await InitAsync();
        HttpClient(running.BaseAddress); // the one client now points at the service that is up

        // The retry delivers the kept result to the service that is now running and initialized,
        // which files exactly one row.
        var retry = await client.RetrySendEnqueuedResults();

        Assert.Equal(ErrorType.NoConnection, unsent.ErrorType);
        Assert.Equal(DataConnectorResponseData.ConnectionData, retry.DataType);
        Assert.Empty(client.TakeRefusedResults());
        using var context = new SqliteDataConnectorContext();
        Assert.Single(await context.GetNewResultsFromBcs(TestEvent.SessionGuid, false));
    }

    [Fact]
    public async Task ConnectReportsAnErrorWhenNothingListens()
    {
        var client = HttpClient($"http://127.0.0.1:{TestService.FreePort()}");

        // A connect against a dead port is expected to come back as an Error response, not to
        // throw.
        var connect = await client.ConnectAsync();

        Assert.Equal(DataConnectorResponseData.Error, connect.DataType);
    }

    // Table 1, round 1 (NS 1, EW 1) plays boards 1 and 2.
    private static ResultDTO Board(int board) => TestEvent.Result(1, 1, board, ScoringDirection.Both, 1, 1);

    // The HTTP client is one per process: drop what earlier tests left refused.
    private static IBcsDataConnectorClient HttpClient(string baseAddress)
    {
        var client = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Http, "club", "licence", baseAddress);
        client.TakeRefusedResults();
        return client;
    }
}
