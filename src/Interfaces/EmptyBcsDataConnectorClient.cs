/*
 * Implements IBcsDataConnectorClient without any connection to BCS: each method returns at once
 * with a freshly built BcsResponse and performs no I/O, so code written against the interface can
 * run when no scoring program link exists. No state is shared between calls, and they may come in
 * any order. Most responses name the command the method corresponds to and report that nothing is
 * available; the result, player, participation and handrecord pollers instead carry an empty JSON
 * array, so callers that deserialize get an empty list. IsDummy returning true lets callers tell
 * this client apart.
 */
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace BellaLin.Quavovio.DataConnectorClasses.Interfaces;

public class EmptyBcsDataConnectorClient : IBcsDataConnectorClient
{
    public int TimeOutInMilliSeconds { get; set; }
    /// <summary>
    /// Returns a new empty list on each call, so there are no refused result batches to handle and
    /// callers may modify the list freely.
    /// </summary>
    public List<RefusedResultBatch> TakeRefusedResults()
    {
        return [];
    }
    /// <summary>
    /// Always reads as false; the setter discards the value, so switching monitoring on has no
    /// effect.
    /// </summary>
    public bool IsMonitoring { get => false; set { } }
    /// <summary>
    /// True here, letting callers detect that responses come from this client rather than a live
    /// BCS link.
    /// </summary>
    public bool IsDummy => true;

    /// <summary>
    /// Every last-queue-item id below is fixed at zero because no queue is read or acknowledged.
    /// </summary>
    public int LastInitDataQueueItemId => 0;
    public int LastResultQueueItemId => 0;
    public int LastParticipationQueueItemId => 0;
    public int LastPlayerDataQueueItemId => 0;
    public int LastHandrecordQueueItemId => 0;
    public int LastTdCallQueueItemId => 0;

    /// <summary>
    /// Reports the Connect command with no data and opens nothing; like the other async members
    /// here it contains no await, so the returned task is already completed when the call returns.
    /// </summary>
    public async Task<BcsResponse> ConnectAsync()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Connect,
            DataType = DataConnectorResponseData.None,
        };
    }
    /// <summary>
    /// Answers immediately with the Ping command and no payload.
    /// </summary>
    public async Task<BcsResponse> Ping()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping,
            DataType = DataConnectorResponseData.None,
        };
    }
    /// <summary>
    /// Picks PollForAllResults when all is true and PollForResults otherwise; unlike
    /// PollForResultsAsync, SerializedData here is an empty string rather than a serialized empty
    /// list.
    /// </summary>
    public async Task<BcsResponse> PollAsyncForResults(string sessionGuid, bool all)
    {
        return new BcsResponse
        {
            RequestCommand = all ? 
                DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollForAllResults :
                DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollForResults,
            DataType = DataConnectorResponseData.Results,
            SerializedData = string.Empty
        };
    }
    /// <summary>
    /// The result DTOs are ignored and never enumerated, so a lazily built sequence is not
    /// evaluated; sessionGuid is not echoed back either.
    /// </summary>
    public async Task<BcsResponse> SendResultsAsync(IEnumerable<ResultDTO> dtos, string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutResults,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// Discards the player DTOs without enumerating them and answers with the PutPlayerData command
    /// and no data.
    /// </summary>
    public async Task<BcsResponse> SendPlayerDataAsync(IEnumerable<PlayerDataDTO> dtos)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutPlayerData,
            DataType = DataConnectorResponseData.None,
        };
    }
    /// <summary>
    /// As with the other send methods, participations are not enumerated and the session key is not
    /// copied into the response.
    /// </summary>
    public async Task<BcsResponse> SendParticipationsAsync(IEnumerable<ParticipationDTO> dtos, string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutParticipations,
            DataType = DataConnectorResponseData.None,
        };
    }

    /// <summary>
    /// Handrecords are dropped unread; the response names PutHandrecords with DataType None.
    /// </summary>
    public async Task<BcsResponse> SendHandrecordsAsync(IEnumerable<HandrecordDTO> dtos)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutHandrecords,
            DataType = DataConnectorResponseData.None,
        };
    }

    /// <summary>
    /// Reports the TestData command without sending anything.
    /// </summary>
    public async Task<BcsResponse> SendTestDataAync()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.TestData,
            DataType = DataConnectorResponseData.None,
        };
    }
    /// <summary>
    /// There is nothing to close, so this just returns the Disconnect command.
    /// </summary>
    public async Task<BcsResponse> DisconnectAsync()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Disconnect,
            DataType = DataConnectorResponseData.None,
        };
    }
    /// <summary>
    /// Init-data polling finds nothing: DataType NoneAvailable, ErrorType None and an empty
    /// payload.
    /// </summary>
    public async Task<BcsResponse> PollForInitDataAsync()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollInitData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None,
            SerializedData = ""
        };
    }
    /// <summary>
    /// Same empty answer as the init-data poll, labelled PollContinueData.
    /// </summary>
    public async Task<BcsResponse> PollForContinueDataAsync()
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollContinueData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None,
            SerializedData = ""
        };
    }
    /// <summary>
    /// The session key is ignored; the payload is empty and SessionGuid is not assigned.
    /// </summary>
    public async Task<BcsResponse> PollForMovementUpdateDataAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollMovementUpdateData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None,
            SerializedData = ""
        };
    }
    /// <summary>
    /// Reports no added session for any event key, with an empty payload.
    /// </summary>
    public async Task<BcsResponse> PollForAddedSessionAsync(string eventGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollAddedSessionData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None,
            SerializedData = ""
        };
    }
    /// <summary>
    /// Example: all = false yields PollForResults; either way SerializedData is the JSON of an
    /// empty List&lt;ResultDTO&gt;, so deserializing it gives zero results.
    /// </summary>
    public async Task<BcsResponse> PollForResultsAsync(string sessionGuid, bool all)
    {
        return new BcsResponse
        {
            RequestCommand = all? 
                DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollForAllResults:
                DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollForResults,
            DataType = DataConnectorResponseData.Results,
            SerializedData = JsonSerializer.Serialize(new List<ResultDTO>())
        };
    }
    /// <summary>
    /// SerializedData is the JSON of an empty PlayerDataDTO list, paired with DataType PlayerData;
    /// the session key is ignored.
    /// </summary>
    public async Task<BcsResponse> PollForPlayerDataAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForPlayerData,
            DataType = DataConnectorResponseData.PlayerData,
            SerializedData = JsonSerializer.Serialize(new List<PlayerDataDTO>())
        };
    }
    /// <summary>
    /// Returns an empty serialized list typed as Participations, so a caller iterating the
    /// deserialized list processes nothing.
    /// </summary>
    public async Task<BcsResponse> PollForParticipationsAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForParticipations,
            DataType = DataConnectorResponseData.Participations,
            SerializedData = JsonSerializer.Serialize(new List<ParticipationDTO>())
        };
    }

    /// <summary>
    /// Returns an empty serialized list typed as Handrecords; the session key is ignored.
    /// </summary>
    public async Task<BcsResponse> PollForHandrecordsAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForHandrecords,
            DataType = DataConnectorResponseData.Handrecords,
            SerializedData = JsonSerializer.Serialize(new List<HandrecordDTO>())
        };
    }

    /// <summary>
    /// Acknowledges results without touching any queue; lastResultQueueItemId is ignored and the
    /// session key is echoed in SessionGuid.
    /// </summary>
    public async Task<BcsResponse> AcceptResults(string sessionGuid, 
        int? lastResultQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptResults,
            DataType = DataConnectorResponseData.None
        };
    }

    /// <summary>
    /// Takes no session key and answers with an empty SessionGuid; the queue id is ignored.
    /// </summary>
    public async Task<BcsResponse> AcceptInitData(
        int? lastInitDataQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptInitData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// Mirrors AcceptInitData for continue data, again ignoring the queue id.
    /// </summary>
    public async Task<BcsResponse> AcceptContinueData(
        int? lastContinueDataQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptContinueData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// Although a session key is passed, SessionGuid comes back empty and the queue id is ignored.
    /// </summary>
    public async Task<BcsResponse> AcceptMovementUpdateData(string sessionGuid,
        int? lastMovementUpdateDataQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptMovementUpdateData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// The event key, not a session key, is returned in SessionGuid.
    /// </summary>
    public async Task<BcsResponse> AcceptAddedSessionData(string eventGuid,
        int? lastAddedSessionQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = eventGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptAddedSessionData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// Returns an empty SessionGuid and ignores both arguments.
    /// </summary>
    public async Task<BcsResponse> AcceptSectionUpdateData(string sessionGuid,
        int? lastSectionUpdateDataQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptSectionUpdateData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// Echoes sessionGuid and ignores the player-data queue id.
    /// </summary>
    public async Task<BcsResponse> AcceptPlayerData(string sessionGuid,
        int? lastPlayerDataQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptPlayerData,
            DataType = DataConnectorResponseData.None
        };
    }

    /// <summary>
    /// Echoes sessionGuid; the participation queue id is ignored.
    /// </summary>
    public async Task<BcsResponse> AcceptParticipations(string sessionGuid,
        int? lastParticipationQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptParticipations,
            DataType = DataConnectorResponseData.None
        };
    }

    /// <summary>
    /// Echoes sessionGuid; the handrecord queue id is ignored.
    /// </summary>
    public async Task<BcsResponse> AcceptHandrecords(string sessionGuid,
        int? lastHandrecordQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptHandrecords,
            DataType = DataConnectorResponseData.None
        };
    }

    /// <summary>
    /// Both settings queue ids are ignored, and the command reported is AcceptQuavovio2UpdateData
    /// whichever id the caller supplied.
    /// </summary>
    public async Task<BcsResponse> AcceptQuavovioSettingsUpdateData(string sessionGuid,
        int? lastQuavovio2SettingsUpdateDataQueueItemId = null,
        int? lastQuavovio3SettingsUpdateDataQueueItemId = null
        )
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptQuavovio2UpdateData,
            DataType = DataConnectorResponseData.None
        };
    }
    /// <summary>
    /// No movement is ever found: DataType NoneAvailable with ErrorType NotFound, no SerializedData
    /// is assigned, and sectionLetters is ignored.
    /// </summary>
    public async Task<BcsResponse> GetMovementAsync(string sessionGuid, string sectionLetters)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.GetMovement,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.NotFound
        };
    }

    /// <summary>
    /// Reports ErrorType NotFound rather than None, unlike most other empty pollers, while echoing
    /// sessionGuid.
    /// </summary>
    public async Task<BcsResponse> PollForSectionUpdateDataAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollSectionUpdateData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.NotFound
        };
    }
    /// <summary>
    /// No RequestCommand is assigned, SessionGuid carries organizationId, and the payload is a
    /// JSON-encoded string, so for playerNumber 123 deserializing SerializedData as a string gives
    /// No player with number '123' found.
    /// </summary>
    public async Task<BcsResponse> GetPlayerAsync(string organizationId, string playerNumber)
    {
        return new BcsResponse
        {
            SessionGuid = organizationId,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None,
            SerializedData = JsonSerializer.Serialize($"No player with number '{playerNumber}' found.")
        };
    }
    /// <summary>
    /// Echoes sessionGuid with no settings data available.
    /// </summary>
    public async Task<BcsResponse> PollForQuavovio2SettingsUpdateDataAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio2UpdateData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }

    /// <summary>
    /// Same as the Quavovio2 poller but labelled PollQuavovio3UpdateData.
    /// </summary>
    public async Task<BcsResponse> PollForQuavovio3SettingsUpdateDataAsync(string sessionGuid)
    {
        return new BcsResponse
        {
            SessionGuid = sessionGuid,
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio3UpdateData,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }

    /// <summary>
    /// Never reports a pending shutdown request.
    /// </summary>
    public async Task<BcsResponse> PollForShutdownRequest()
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForShutDownRequest,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }

    /// <summary>
    /// The status info is discarded; nothing is stored or sent.
    /// </summary>
    public async Task<BcsResponse> SetStatusInfo(BCSManagementResponseDTO info)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetStatus,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }
    /// <summary>
    /// Discards the sessions info the same way.
    /// </summary>
    public async Task<BcsResponse> SetAllSessionsInfo(BCSManagementResponseDTO info)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetAllSessions,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }

    /// <summary>
    /// Not marked async, so it wraps the response in Task.FromResult; the PutResults command is
    /// reported although there is no queue to retry.
    /// </summary>
    public Task<BcsResponse> RetrySendEnqueuedResults()
    {
        return Task.FromResult(new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutResults,
            SessionGuid = "",
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        });
    }
    /// <summary>
    /// Reports PollAllTdCalls even when all is false; the session key is not echoed.
    /// </summary>
    public async Task<BcsResponse> PollForTdCallStatusUpdateDataAsync(string sessionGuid, bool all)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollAllTdCalls,
            DataType = DataConnectorResponseData.NoneAvailable,
            ErrorType = ErrorType.None
        };
    }
    /// <summary>
    /// TD call updates are not enumerated, yet DataType is TdCallData rather than None as in the
    /// other send methods.
    /// </summary>
    public async Task<BcsResponse> SendTdCallStatusUpdatesAsync(IEnumerable<TdCallDTO> dtos)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutTdCalls,
            DataType = DataConnectorResponseData.TdCallData,
            ErrorType = ErrorType.None
        };
    }
    /// <summary>
    /// Returns DataType TdCallData with an empty SessionGuid; the queue id is ignored.
    /// </summary>
    public async Task<BcsResponse> AcceptTdCallStatusData(string sessionGuid,
        int? lastTdCallQueueItemId = null)
    {
        return new BcsResponse
        {
            SessionGuid = "",
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptTdCalls,
            DataType = DataConnectorResponseData.TdCallData,
            ErrorType = ErrorType.None
        };
    }
}
