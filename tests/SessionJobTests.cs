/*
 * Each test starts from InitAsync's stored event, with section A in scoring group 1. It then plays
 * commands as the scoring program (Sp) and as BCS (Bcs), checking response types, error types and
 * queued payloads, and sometimes the SQLite tables. Several tests chain commands so a later answer
 * depends on an earlier one: a repeated section update is reported identical, the status BCS sets
 * is what management returns, and a reset empties the tables init filled. The DbReady test changes
 * static startup state and restores it. The multiclub test swaps Service for a Multiclub-mode
 * service so that stored data is kept per ClubId.
 */
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.BcsDTO;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using Xunit;
using Bcs = BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator.DataConnectorCommandsFromBCS;
using Sp = BellaLin.Quavovio.DataConnector.ScoringProgramClient.ScoringProgramDataConnectorCommands;

namespace BellaLin.Quavovio.DataConnector.Tests;

/// <summary>
/// The session's flows: section and scoring-group updates, added sessions, Quavovio settings, management, status
/// notifications with the starting gate, and multiclub; each driven through both handlers of one service.
/// </summary>
public class SessionJobTests : ServiceUser
{
    [Fact]
    public async Task SectionUpdateReachesBcsMergedIsIdenticalWhenRepeatedAndDeletesTheSection()
    {
        await InitAsync();
        var update = SectionUpdate();
        // Only table 1, round 2 changes, to boards 5 and 6.
        update.Tables[0].Rounds[1].LowBoardNumber = 5;
        update.Tables[0].Rounds[1].HighBoardNumber = 6;

        var first = await FromScoringProgram(Sp.UpdateSection, update);
        // The queued update carries just the changed part: one table with one round, table 1,
        // round 2.
        var poll = await FromBcs(Bcs.PollMovementUpdateData, "");
        // Sending the same update again is answered with a Warning of type BctWarnings saying it
        // is identical, not with an error.
        var again = await FromScoringProgram(Sp.UpdateSection, update);
        // Table 1 keeps only its first round, so round 2 drops out of the section.
        update.Tables[0].Rounds = [update.Tables[0].Rounds[0]];
        var shortened = await FromScoringProgram(Sp.UpdateSection, update);
        // The last queued update for this change holds one table with a single round entry for
        // table 1, round 2, the round left out.
        var shortenedPoll = await FromBcs(Bcs.PollMovementUpdateData, "");
        // The same update is now marked deleted; afterwards no movement validation data is stored
        // for the section.
        update.IsDeleted = true;
        var deleted = await FromScoringProgram(Sp.UpdateSection, update);

        Assert.True(first.DataType == DataConnectorResponseData.Info, first.SerializedData);
        Assert.Equal(DataConnectorResponseData.MovementDTO, poll.DataType);
        var merged = Assert.Single(JsonSerializer.Deserialize<List<SectionUpdateDTO>>(poll.SerializedData));
        var table = Assert.Single(merged.Tables);
        var round = Assert.Single(table.Rounds);
        Assert.Equal((1, 2, 5, 6), (table.TableNumber, round.RoundNumber, round.LowBoardNumber, round.HighBoardNumber));
        Assert.Equal((DataConnectorResponseData.Warning, ErrorType.BctWarnings), (again.DataType, again.ErrorType));
        Assert.Contains("identical", again.SerializedData);
        Assert.True(shortened.DataType == DataConnectorResponseData.Info, shortened.SerializedData);
        var padding = Assert.Single(JsonSerializer.Deserialize<List<SectionUpdateDTO>>(shortenedPoll.SerializedData).Last().Tables).Rounds;
        Assert.Equal((1, 2), (Assert.Single(padding).TableNumber, padding[0].RoundNumber));
        Assert.True(deleted.DataType == DataConnectorResponseData.Info, deleted.SerializedData);
        using var context = new SqliteDataConnectorContext();
        Assert.Null(await context.GetMovementValidationData(TestEvent.SessionGuid, TestEvent.Letters));
    }

    [Fact]
    public async Task ScoringGroupsUpdateIsAcceptedButNotADeletionThatLeavesSectionsUnassigned()
    {
        await InitAsync();

        // The scoring groups as init stored them go back unchanged and are accepted.
        var update = await FromScoringProgram(Sp.UpdateScoringGroups, TestEvent.Session().ScoringGroups);
        // Deleting group 1 would leave section A without a scoring group, so it is refused with
        // EntityRelationErrors.
        var deletion = await FromScoringProgram(Sp.UpdateScoringGroups,
            new[] { new ScoringGroupDTO { SessionGuid = TestEvent.SessionGuid, ScoringGroupNumber = 1, IsDeleted = true, Sections = [] } });

        Assert.True(update.DataType == DataConnectorResponseData.OK, update.SerializedData);
        Assert.Equal(ErrorType.EntityRelationErrors, deletion.ErrorType);
        Assert.Contains("cannot be deleted", deletion.SerializedData);
    }

    [Fact]
    public async Task AddedSessionReachesBcsButNotWithLettersAlreadyUsed()
    {
        await InitAsync();
        // The small event's session again, as session-2 with section B in scoring group 2.
        var json = JsonSerializer.Serialize(TestEvent.Session()).Replace(TestEvent.SessionGuid, "session-2")
            .Replace("\"A\"", "\"B\"").Replace("\"ScoringGroupNumber\":1", "\"ScoringGroupNumber\":2");
        // The edit is made on the serialized text and read back, giving a separate session object.
        // TestEvent.Session() is called again below and still has section A.
        var session = JsonSerializer.Deserialize<SessionDTO>(json);

        // The third argument names the event the session is added to; PlayerData is empty here.
        var added = await FromScoringProgram(Sp.AddSession, new AddSessionDTO { Session = session, PlayerData = [] }, TestEvent.EventGuid);
        var poll = await FromBcs(Bcs.PollAddedSessionData, "", TestEvent.EventGuid);
        // The unchanged session reuses letters A, which init already stored, so it fails
        // validation.
        var used = await FromScoringProgram(Sp.AddSession, new AddSessionDTO { Session = TestEvent.Session() }, TestEvent.EventGuid);

        Assert.True(added.DataType == DataConnectorResponseData.OK, added.SerializedData);
        Assert.Equal(DataConnectorResponseData.AddedSessionDTO, poll.DataType);
        Assert.Equal("B", JsonSerializer.Deserialize<AddSessionDTO>(poll.SerializedData).Session.ScoringGroups[0].Sections[0].Letters);
        Assert.Equal(ErrorType.ValidationFailure, used.ErrorType);
    }

    [Fact]
    public async Task QuavovioSettingsOfASectionWithAMovementReachBcs()
    {
        await InitAsync();

        // Both settings requests name a section that init gave a movement. Each answer's id
        // matches the row BCS then polls.
        var settings2 = await FromScoringProgram(Sp.GetQuavovioSettings,
            new[] { new Quavovio2SettingsDTO { SessionGuid = TestEvent.SessionGuid, SectionLetters = TestEvent.Letters } });
        var settings3 = await FromScoringProgram(Sp.GetCurrentQuavovioSettings,
            new[] { new Quavovio3SettingsDTO { SessionGuid = TestEvent.SessionGuid, SectionLetters = TestEvent.Letters } });
        var poll2 = await FromBcs(Bcs.PollQuavovio2UpdateData, "");
        var poll3 = await FromBcs(Bcs.PollQuavovio3UpdateData, "");

        Assert.True(settings2.DataType == DataConnectorResponseData.OK, settings2.SerializedData);
        Assert.True(settings3.DataType == DataConnectorResponseData.OK, settings3.SerializedData);
        Assert.Equal((DataConnectorResponseData.Quavovio2Settings, settings2.LastQueueItemId), (poll2.DataType, poll2.LastQueueItemId));
        Assert.Equal((DataConnectorResponseData.Quavovio3Settings, settings3.LastQueueItemId), (poll3.DataType, poll3.LastQueueItemId));
        Assert.Equal(TestEvent.Letters, Assert.Single(JsonSerializer.Deserialize<List<Quavovio3SettingsDTO>>(poll3.SerializedData)).SectionLetters);
    }

    [Fact]
    public async Task ManagementReturnsStatusAndSessionsPassesShutdownOnAndResetEmptiesTheDatabase()
    {
        await InitAsync();
        var sessionInfo = new SessionInfoDTO
        {
            EventGuid = TestEvent.EventGuid, SessionGuid = TestEvent.SessionGuid, SessionName = "Monday pairs",
            Sections = [new SectionInfoDTO { SectionLetters = TestEvent.Letters }]
        };

        // BCS first stores the event and scoring file path that the status answer later returns.
        var setStatus = await FromBcs(Bcs.SetStatus, new BCSManagementResponseDTO { EventGuid = TestEvent.EventGuid, ScoringFilePath = "/srv/bridge/club-cup-2026.bms" });
        // Command is given as the sum 2 + 4 + 16, and the answer is expected to be
        // ServerStatusInfo.
        var status = await FromScoringProgram(Sp.Management, new BCSManagementRequestDTO { Command = 2 + 4 + 16 });
        var setSessions = await FromBcs(Bcs.SetAllSessions, new BCSManagementResponseDTO { SessionInformation = [sessionInfo] });
        // Command 8 returns the session list that BCS stored with SetAllSessions.
        var sessions = await FromScoringProgram(Sp.Management, new BCSManagementRequestDTO { Command = 8 });
        // Command 1 is answered OK and leaves a ShutDown item for BCS to poll.
        var shutDown = await FromScoringProgram(Sp.Management, new BCSManagementRequestDTO { Command = 1 });
        var shutDownPoll = await FromBcs(Bcs.PollQueueForShutDownRequest, "");
        var reset = await FromScoringProgram(Sp.ResetDb, "");

        Assert.True(setStatus.DataType == DataConnectorResponseData.OK, setStatus.SerializedData);
        Assert.Equal(DataConnectorResponseData.ServerStatusInfo, status.DataType);
        var statusInfo = JsonSerializer.Deserialize<BCSManagementResponseDTO>(status.SerializedData);
        Assert.Equal(("/srv/bridge/club-cup-2026.bms", DataConnectorCommunicator.FullDatabasePath),
            (statusInfo.ScoringFilePath, statusInfo.DataConnectorFilePath));
        Assert.True(setSessions.DataType == DataConnectorResponseData.OK, setSessions.SerializedData);
        Assert.Equal(DataConnectorResponseData.ServerSessionInfo, sessions.DataType);
        var listed = Assert.Single(JsonSerializer.Deserialize<BCSManagementResponseDTO>(sessions.SerializedData).SessionInformation);
        Assert.Equal((TestEvent.SessionGuid, TestEvent.Letters), (listed.SessionGuid, listed.Sections[0].SectionLetters));
        Assert.True(shutDown.DataType == DataConnectorResponseData.OK, shutDown.SerializedData);
        Assert.Equal(DataConnectorResponseData.ShutDown, shutDownPoll.DataType);
        // ResetDb answers Info with Success and empties all four tables checked below, including
        // the ones InitAsync filled.
        Assert.Equal((DataConnectorResponseData.Info, ErrorType.Success), (reset.DataType, reset.ErrorType));
        using var context = new SqliteDataConnectorContext();
        Assert.Empty(context.MovementData);
        Assert.Empty(context.PlayerData);
        Assert.Empty(context.ForBCS);
        Assert.Empty(context.FromBCS);
    }

    [Fact]
    public async Task StoredMovementSessionsAndPlayersCanBeLookedUp()
    {
        await InitAsync();
        // Only the letters are set; the lookups are expected to find section A's stored movement
        // with its two tables.
        var section = new SectionDTO { Letters = TestEvent.Letters };

        // The scoring program gets MovementData and BCS gets MovementDTO for the same section.
        var scoringProgramMovement = await FromScoringProgram(Sp.GetMovement, section);
        var bcsMovement = await FromBcs(Bcs.GetMovement, section);
        var sessions = await FromScoringProgram(Sp.GetSessions, "");
        // Player 1002 comes from InitAsync's event and is returned as a one-item list with last
        // name South.
        var player = await FromBcs(Bcs.GetPlayer, new PlayerDataDTO { SessionGuid = TestEvent.SessionGuid, PlayerNumber = "1002" });

        Assert.Equal(DataConnectorResponseData.MovementData, scoringProgramMovement.DataType);
        Assert.Equal(2, JsonSerializer.Deserialize<SectionDTO>(scoringProgramMovement.SerializedData).Tables.Length);
        Assert.Equal(DataConnectorResponseData.MovementDTO, bcsMovement.DataType);
        Assert.Equal(TestEvent.Letters, JsonSerializer.Deserialize<SectionDTO>(bcsMovement.SerializedData).Letters);
        Assert.Equal(DataConnectorResponseData.SessionInfo, sessions.DataType);
        Assert.Equal(TestEvent.Letters, Assert.Single(JsonSerializer.Deserialize<List<SectionDTO>>(sessions.SerializedData)).Letters);
        Assert.Equal(DataConnectorResponseData.PlayerDataDTO, player.DataType);
        Assert.Equal("South", Assert.Single(JsonSerializer.Deserialize<List<PlayerDataDTO>>(player.SerializedData)).LastName);
    }

    [Fact]
    public async Task BcsStatusNotificationsAreAnsweredOk()
    {
        var status = new BcsStatusDTO { SessionName = "Monday pairs", Guid = TestEvent.SessionGuid, Status = BcsStatusDTO.BcsStatus.Started };
        var tableStatus = new TableStatusDTO
        {
            SessionGuid = TestEvent.SessionGuid, SectionLetters = TestEvent.Letters, TableNumber = 1, Status = TableStatusDTO.TableStatus.Connected
        };
        // Each BCS notification is paired with the DTO it carries; TestData carries a plain
        // string.
        var notifications = new (Bcs, object)[]
        {
            (Bcs.Started, status), (Bcs.Completed, status), (Bcs.Stopped, status), (Bcs.Error, status), (Bcs.TableStatus, tableStatus),
            (Bcs.TestData, "hello")
        };

        foreach (var (command, data) in notifications)
        {
            var response = await FromBcs(command, data);
            // Both DataType OK and ErrorType None are required, and the message names the command
            // that failed.
            Assert.True((response.DataType, response.ErrorType) == (DataConnectorResponseData.OK, ErrorType.None), $"{command}: {response.SerializedData}");
        }
    }

    [Fact]
    public async Task WhileTheDatabaseIsNotReadyOnlyConnectionCommandsAreServed()
    {
        _ = Service; // starting the service sets DbReady
        // DbReady is static, so the finally block sets it back to true for the tests that run
        // afterwards.
        DataConnectorStartupState.DbReady = false;
        try
        {
            // Distinct drops repeats where two names share one enum value, so each value is sent
            // once.
            foreach (var command in Enum.GetValues<Sp>().Distinct())
            {
                // Any JSON string will do as payload; only whether the answer mentions still
                // starting is checked.
                var response = await FromScoringProgram(command, "\"x\"");
                var served = command is Sp.Ping or Sp.DataConnection or Sp.Disconnect;
                // served != contains holds exactly when a connection command is answered normally
                // or any other command is told the service is still starting.
                Assert.True(served != response.SerializedData.Contains("still starting"), $"{command}: {response.SerializedData}");
            }
            foreach (var command in Enum.GetValues<Bcs>().Distinct())
            {
                var response = await FromBcs(command, "\"x\"");
                var served = command is Bcs.Ping or Bcs.Connect or Bcs.Disconnect;
                Assert.True(served != response.SerializedData.Contains("still starting"), $"{command}: {response.SerializedData}");
            }
        }
        finally
        {
            DataConnectorStartupState.DbReady = true;
        }
    }

    [Fact]
    public async Task MulticlubKeepsTwoClubsQueuesAndValidationDataApart()
    {
        // Replacing Service gives this test a Multiclub-mode service. InitAsync then stores the
        // event once for club-1 and once for club-2 under event-2.
        Service = TestService.Create(DataConnectorConnectionMode.Multiclub);
        await InitAsync("club-1");
        await InitAsync("club-2", "event-2");
        var deletion = SectionUpdate();
        deletion.IsDeleted = true;

        // The section deletion is sent for club-2 only.
        var deleted = await FromScoringProgram(Sp.UpdateSection, deletion, clubId: "club-2");
        var poll1 = await FromBcs(Bcs.PollInitData, "", "", "club-1");
        var poll2 = await FromBcs(Bcs.PollInitData, "", "", "club-2");
        var updatePoll1 = await FromBcs(Bcs.PollMovementUpdateData, "", clubId: "club-1");

        Assert.True(deleted.DataType == DataConnectorResponseData.Info, deleted.SerializedData);
        Assert.Equal(TestEvent.EventGuid, JsonSerializer.Deserialize<InitDTO>(poll1.SerializedData).EventGuid);
        Assert.Equal("event-2", JsonSerializer.Deserialize<InitDTO>(poll2.SerializedData).EventGuid);
        // Club-1 gets no movement update from club-2's deletion.
        Assert.Equal(DataConnectorResponseData.NoData, updatePoll1.DataType);
        using var club1 = new SqliteDataConnectorContext { ClubId = "club-1" };
        using var club2 = new SqliteDataConnectorContext { ClubId = "club-2" };
        Assert.NotNull(await club1.GetMovementValidationData(TestEvent.SessionGuid, TestEvent.Letters));
        // Each context set to one ClubId sees only that club's data: club-1 keeps its movement,
        // while club-2's is gone.
        Assert.Null(await club2.GetMovementValidationData(TestEvent.SessionGuid, TestEvent.Letters));
    }

    /// <summary>
    /// Builds a section update from a fresh TestEvent.Section() and shares that section's Tables
    /// array, so callers can edit rounds in place before sending.
    /// </summary>
    private static SectionUpdateDTO SectionUpdate()
    {
        var section = TestEvent.Section();
        return new SectionUpdateDTO
        {
            SessionGuid = section.SessionGuid, Letters = section.Letters, ScoringGroupNumber = section.ScoringGroupNumber,
            Winners = section.Winners, Tables = section.Tables
        };
    }
}
