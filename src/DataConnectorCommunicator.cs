using BellaLin.Quavovio.DataConnector.ScoringProgramClient;

namespace BellaLin.Quavovio.DataConnectorClasses;

/// <summary>
/// What the data connector and its clients agree on: where the database lives and the commands that travel
/// between BCS and the data connector.
/// </summary>
public static class DataConnectorCommunicator
{
    /// <summary>
    /// The data connector's database file. Set it before the first database context is created; its folder must exist.
    /// </summary>
    public static string FullDatabasePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLin", "Quavovio", "DataConnector.db");

    /// <summary>
    /// Members without an initializer take the previous value plus one, so inserting or reordering
    /// a member renumbers every later command. The aliases take the value of the member they name
    /// and do not shift the count.
    /// </summary>
    public enum DataConnectorCommandsFromBCS
    {
        None = 0,
        Connect,
        Ping,
        Disconnect,
        Started,
        Completed,
        Stopped,
        Error,
        TableStatus,
        TestData,
        PutResults,
        PutPlayerData,
        PutParticipations,
        PutHandrecords,
        PutTdCalls,
        PollInitData,
        PollContinueData,
        PollMovementUpdateData,
        PollSectionUpdateData,
        PollAddedSessionData,
        PollQueueForNewResults,
        /// <summary>
        /// An alias and its target are one value, so a switch cannot have a case for both, and
        /// formatting the value may print either name.
        /// </summary>
        PollForResults = PollQueueForNewResults,
        PollQueueForAllResults,
        PollForAllResults = PollQueueForAllResults,
        PollNewTdCalls,
        PollQueueForNewTdCalls = PollNewTdCalls,
        PollAllTdCalls,
        PollQueueForAllTdCalls = PollAllTdCalls,
        PollQueueForPlayerData,
        PollQueueForParticipations,
        PollQueueForHandrecords,
        PollQuavovio2UpdateData,
        PollQuavovio3UpdateData,
        PollQueueForShutDownRequest,
        AcceptInitData,
        AcceptContinueData,
        AcceptMovementUpdateData,
        AcceptSectionUpdateData,
        AcceptAddedSessionData,
        AcceptQuavovio2UpdateData,
        AcceptQuavovio3UpdateData,
        AcceptResults,
        AcceptPlayerData,
        AcceptParticipations,
        AcceptHandrecords,
        AcceptTdCalls,
        GetMovement,
        GetPlayer,
        SetStatus,
        SetAllSessions
    }

    /// <summary>
    /// The commands queued for BCS; each has the value of the scoring program command that queues it.
    /// </summary>
    public enum DataConnectorCommandsToBCS
    {
        None = 0,
        /// <summary>
        /// These values follow ScoringProgramDataConnectorCommands, so renumbering that enum
        /// changes them too.
        /// </summary>
        GotoHome = ScoringProgramDataConnectorCommands.Init,
        ContinueLateScoring = ScoringProgramDataConnectorCommands.Continue,
        MovementData = ScoringProgramDataConnectorCommands.UpdateSection,
        SectionContext = ScoringProgramDataConnectorCommands.UpdateScoringGroups,
        SetScoringSession = ScoringProgramDataConnectorCommands.AddSession,
        ManagementRequest = ScoringProgramDataConnectorCommands.Management
    }
}
