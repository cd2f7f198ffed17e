/*
 * Follows each kind of queued data between the scoring program and BCS. One side stores it (Init,
 * Continue, PutResults, TdCallDataComplete and the like). The other side polls and gets the rows
 * with a LastQueueItemId, then hands that id back to accept them, and a repeat poll finds nothing.
 * Alongside these paths the tests check refusals: a pair seated twice, a table outside the
 * section, an unknown player and an ace dealt twice. Some tests open SqliteDataConnectorContext to
 * see what reached the tables or stayed out, and ExtractEventData is called directly to check
 * which handrecords get evaluated.
 */
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static BellaLin.Quavovio.DataConnector.ScoringProgramClient.ScoringProgramDataConnectorCommands;
using Bcs = BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator.DataConnectorCommandsFromBCS;

namespace BellaLin.Quavovio.DataConnector.Tests;

/// <summary>
/// The event's flows: each driven through both handlers of one service, as the program joins them.
/// </summary>
public class EventJobTests : ServiceUser
{
    private const string Session = TestEvent.SessionGuid;

    /// <summary>
    /// Poll payloads carry JSON lists, so this turns SerializedData back into DTOs for counting and
    /// inspection.
    /// </summary>
    private static List<T> Read<T>(string json) => JsonSerializer.Deserialize<List<T>>(json);

    /// <summary>
    /// Table 2, round 1 of the test section; the BCS poll later checks that table number 2 comes
    /// through.
    /// </summary>
    private static TdCallDTO TdCall() => new() { SessionGuid = Session, SectionLetters = TestEvent.Letters, TableNumber = 2, RoundNumber = 1 };

    /// <summary>
    /// InitAsync's players include 1001 but not 9999, which is what the participation test relies
    /// on.
    /// </summary>
    private static ParticipationDTO Seat(string playerNumber) => new()
    {
        SessionGuid = Session, SectionLetters = TestEvent.Letters, TableNumber = 1, RoundNumber = 1, Direction = TableDirection.North,
        PlayerNumber = playerNumber
    };

    [Fact]
    public async Task InitIsStoredReachesBcsAndIsAccepted()
    {
        await InitAsync();
        var poll = await FromBcs(Bcs.PollInitData, "", "");
        // Accepting passes back the id the poll returned; after that the same poll answers NoData.
        var accept = await FromBcs(Bcs.AcceptInitData, poll.LastQueueItemId, "");
        var pollAgain = await FromBcs(Bcs.PollInitData, "", "");

        Assert.Equal(DataConnectorResponseData.InitDTO, poll.DataType);
        // A positive id shows the init was queued as a row.
        Assert.True(poll.LastQueueItemId > 0);
        Assert.Equal(TestEvent.EventGuid, JsonSerializer.Deserialize<InitDTO>(poll.SerializedData).EventGuid);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Equal(DataConnectorResponseData.NoData, pollAgain.DataType);
        using var context = new SqliteDataConnectorContext();
        // Init also files the movement and two player numbers, which later commands are checked
        // against.
        Assert.NotNull(await context.GetMovementValidationData(Session, TestEvent.Letters));
        Assert.Equal(2, (await context.GetPlayerNumbers(Session)).Count);
    }

    [Fact]
    public async Task InitWithAPairTwiceInARoundFailsAndStoresNothing()
    {
        var section = TestEvent.Section();
        // Table 2's first round now seats pair 1 North-South as well, so pair 1 plays twice in
        // round 1.
        section.Tables[1].Rounds[0].PairNS = 1;

        var init = await FromScoringProgram(Init, TestEvent.Init(section));

        Assert.Equal(ErrorType.ValidationFailure, init.ErrorType);
        Assert.Contains("NS pair 1 plays 2 times", init.SerializedData);
        using var context = new SqliteDataConnectorContext();
        // The three counts are summed: zero means a failed init writes no movement, no players and
        // no queue row.
        Assert.Equal(0, await context.MovementData.CountAsync() + await context.PlayerData.CountAsync() + await context.ForBCS.CountAsync());
    }

    [Fact]
    public async Task ContinueReachesBcsAndIsAccepted()
    {
        // Continue needs no InitAsync; its answer carries the id of the queued row that BCS then
        // polls.
        var resume = await FromScoringProgram(Continue, new ContinueDTO { Commands = 0 });
        var poll = await FromBcs(Bcs.PollContinueData, "", "");
        var accept = await FromBcs(Bcs.AcceptContinueData, poll.LastQueueItemId, "");
        var pollAgain = await FromBcs(Bcs.PollContinueData, "", "");

        Assert.True(resume.DataType == DataConnectorResponseData.OK, resume.SerializedData);
        Assert.Equal(DataConnectorResponseData.ContinueDto, poll.DataType);
        Assert.Equal(resume.LastQueueItemId, poll.LastQueueItemId);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Equal(DataConnectorResponseData.NoData, pollAgain.DataType);
        using var context = new SqliteDataConnectorContext();
        // Accepting marks the single ForBCS row Processed rather than deleting it.
        Assert.True((await context.ForBCS.SingleAsync()).Processed);
    }

    [Fact]
    public async Task ResultsFromBcsAreCheckedAndPolledByTheScoringProgram()
    {
        await InitAsync();
        // Both halves of board 1 at table 2, round 2, one per direction, are sent together as one
        // put.
        var put = await FromBcs(Bcs.PutResults, new[]
        {
            TestEvent.Result(2, 2, 1, ScoringDirection.NorthSouth, 2, 1), TestEvent.Result(2, 2, 1, ScoringDirection.EastWest, 2, 1)
        });
        // Table 3 lies outside the section's two tables, so this put is answered DataIsOutOfSync
        // and leaves no row behind.
        var outOfSync = await FromBcs(Bcs.PutResults, new[] { TestEvent.Result(3, 1, 1, ScoringDirection.Both, 1, 1) });
        var poll = await FromScoringProgram(PollForBoardResults, "");
        // MissingResultsQueued with the polled id is the scoring program's acceptance of that
        // batch.
        var accept = await FromScoringProgram(MissingResultsQueued, poll.LastQueueItemId);
        // The plain poll now returns an empty list rather than NoData, while
        // PollForAllBoardResults still returns both results.
        var pollAgain = await FromScoringProgram(PollForBoardResults, "");
        var pollAll = await FromScoringProgram(PollForAllBoardResults, "");

        Assert.True(put.DataType == DataConnectorResponseData.OK, put.SerializedData);
        Assert.True(put.LastQueueItemId > 0);
        Assert.Equal(ErrorType.DataIsOutOfSync, outOfSync.ErrorType);
        Assert.Equal(put.LastQueueItemId, poll.LastQueueItemId);
        Assert.Equal(2, Read<ResultDTO>(poll.SerializedData).Count);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Empty(Read<ResultDTO>(pollAgain.SerializedData));
        Assert.Equal(2, Read<ResultDTO>(pollAll.SerializedData).Count);
        using var context = new SqliteDataConnectorContext();
        var row = await context.FromBCS.SingleAsync();
        // The one FromBCS row is the accepted put, stored under the PutResults command and the id
        // the put returned.
        Assert.True(row.Processed && row.Command == Bcs.PutResults && row.Id == put.LastQueueItemId);
    }

    [Fact]
    public async Task TdCallsTravelBothWays()
    {
        await InitAsync();
        // BCS puts a TD call; the scoring program polls it and confirms with MissingTdCallsQueued.
        var put = await FromBcs(Bcs.PutTdCalls, new[] { TdCall() });
        var poll = await FromScoringProgram(PollForTdCallStatusUpdates, "");
        var missing = await FromScoringProgram(MissingTdCallsQueued, poll.LastQueueItemId);
        var pollAgain = await FromScoringProgram(PollForTdCallStatusUpdates, "");
        // The reverse direction: the scoring program reports the call complete, and BCS polls and
        // accepts it.
        var complete = await FromScoringProgram(TdCallDataComplete, new[] { TdCall() });
        var pollNew = await FromBcs(Bcs.PollNewTdCalls, "");
        var accept = await FromBcs(Bcs.AcceptTdCalls, pollNew.LastQueueItemId);
        var pollNewAgain = await FromBcs(Bcs.PollNewTdCalls, "");
        // PollAllTdCalls ignores acceptance and still lists the call.
        var pollAll = await FromBcs(Bcs.PollAllTdCalls, "");

        Assert.True(put.DataType == DataConnectorResponseData.OK, put.SerializedData);
        Assert.Equal(put.LastQueueItemId, poll.LastQueueItemId);
        Assert.Single(Read<TdCallDTO>(poll.SerializedData));
        Assert.Equal(DataConnectorResponseData.OK, missing.DataType);
        Assert.Empty(Read<TdCallDTO>(pollAgain.SerializedData));
        Assert.True(complete.DataType == DataConnectorResponseData.OK, complete.SerializedData);
        Assert.Equal(complete.LastQueueItemId, pollNew.LastQueueItemId);
        Assert.Equal(2, Read<TdCallDTO>(pollNew.SerializedData).Single().TableNumber);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Empty(Read<TdCallDTO>(pollNewAgain.SerializedData));
        Assert.Single(Read<TdCallDTO>(pollAll.SerializedData));
    }

    [Fact]
    public async Task PlayerDataTravelsBothWaysAndIsFound()
    {
        // No InitAsync here, so player data travels without a stored event. Player 1003 goes from
        // the scoring program to BCS, and 1004 from BCS into the store.
        var fromProgram = new PlayerDataDTO { SessionGuid = Session, PlayerNumber = "1003", FirstName = "Cas", LastName = "East", CountryCode = "NL" };
        var fromBcs = new PlayerDataDTO { SessionGuid = Session, PlayerNumber = "1004", FirstName = "Dee", LastName = "West", CountryCode = "BE" };

        var complete = await FromScoringProgram(PlayerDataComplete, new[] { fromProgram });
        var poll = await FromBcs(Bcs.PollQueueForPlayerData, "");
        var accept = await FromBcs(Bcs.AcceptPlayerData, poll.LastQueueItemId);
        var pollAgain = await FromBcs(Bcs.PollQueueForPlayerData, "");
        var put = await FromBcs(Bcs.PutPlayerData, new[] { fromBcs });
        // GetPlayer looks up by session and player number. 1004 was put by BCS, while 9999 exists
        // nowhere and gives NoData.
        var found = await FromBcs(Bcs.GetPlayer, new PlayerDataDTO { SessionGuid = Session, PlayerNumber = "1004" });
        var unknown = await FromBcs(Bcs.GetPlayer, new PlayerDataDTO { SessionGuid = Session, PlayerNumber = "9999" });

        Assert.True(complete.DataType == DataConnectorResponseData.OK, complete.SerializedData);
        Assert.Equal("1003", Read<PlayerDataDTO>(poll.SerializedData).Single().PlayerNumber);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Empty(Read<PlayerDataDTO>(pollAgain.SerializedData));
        Assert.True(put.DataType == DataConnectorResponseData.OK, put.SerializedData);
        Assert.Equal(DataConnectorResponseData.PlayerDataDTO, found.DataType);
        Assert.Contains("Dee", found.SerializedData);
        Assert.Equal(DataConnectorResponseData.NoData, unknown.DataType);
    }

    [Fact]
    public async Task ParticipationsOfKnownPlayersReachBcs()
    {
        await InitAsync();
        // Player 9999 is not among the stored players, so the participation is refused with
        // UnknownPlayer and only the 1001 seat reaches the BCS poll.
        var unknown = await FromScoringProgram(ParticipationsComplete, new[] { Seat("9999") });
        var known = await FromScoringProgram(ParticipationsComplete, new[] { Seat("1001") });
        var poll = await FromBcs(Bcs.PollQueueForParticipations, "");

        Assert.Equal(ErrorType.UnknownPlayer, unknown.ErrorType);
        Assert.True(known.DataType == DataConnectorResponseData.OK, known.SerializedData);
        Assert.Equal(known.LastQueueItemId, poll.LastQueueItemId);
        Assert.Equal("1001", Read<ParticipationDTO>(poll.SerializedData).Single().PlayerNumber);
    }

    [Fact]
    public async Task HandrecordsOfTheSectionsBoardsReachBcs()
    {
        await InitAsync();
        // Board 4 lies inside the section's boards and is queued; board 5 lies outside and is
        // answered DataIsOutOfSync.
        var inside = await FromScoringProgram(HandrecordComplete, new[] { TestEvent.Deal(4) });
        var outside = await FromScoringProgram(HandrecordComplete, new[] { TestEvent.Deal(5) });
        var misdealt = TestEvent.Deal(3);
        // West now holds the spade ace that another hand already holds, so the deal is refused
        // with a LogicalError naming West.
        misdealt.WestSpades = "A32";
        var aceTwice = await FromScoringProgram(HandrecordComplete, new[] { misdealt });
        // Only board 4 reaches the BCS queue; both refused deals stay out of it.
        var poll = await FromBcs(Bcs.PollQueueForHandrecords, "");

        Assert.True(inside.DataType == DataConnectorResponseData.OK, inside.SerializedData);
        Assert.Equal(ErrorType.DataIsOutOfSync, outside.ErrorType);
        Assert.Equal(ErrorType.LogicalError, aceTwice.ErrorType);
        Assert.Contains("West holds Ace of spades that another hand holds too", aceTwice.SerializedData);
        Assert.Equal(inside.LastQueueItemId, poll.LastQueueItemId);
        Assert.Equal(4, Read<HandrecordDTO>(poll.SerializedData).Single().BoardNumber);
    }

    [Fact]
    public async Task ExtractEventDataEvaluatesOnlyTheDealsWithoutEvaluation()
    {
        var evaluated = TestEvent.Deal(2);
        // The flag alone marks this deal as evaluated, although its double-dummy fields are still
        // 0.
        evaluated.HasHandEvaluationData = true;
        var init = TestEvent.Init();
        init.Handrecords = [TestEvent.Deal(), evaluated];

        // Only the fourth element, the handrecords, is used, and they are read back by position in
        // the order given.
        var (_, _, _, handrecords, _, _) = await DtoHelper.ExtractEventData(init);

        Assert.True(handrecords[0].HasHandEvaluationData);
        // The unflagged first deal was evaluated and now gives North 9 notrump tricks; the flagged
        // deal was skipped and keeps 0.
        Assert.Equal(9, handrecords[0].DoubleDummyNorthNoTrump);
        Assert.Equal(0, handrecords[1].DoubleDummyNorthNoTrump);
    }
}
