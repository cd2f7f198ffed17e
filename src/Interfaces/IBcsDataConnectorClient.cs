/*
 * Defines the client for exchanging data with BCS: connect, ping, poll for many kinds of data,
 * send DTO batches, acknowledge received data, and disconnect. Apart from TakeRefusedResults, each
 * method is asynchronous and returns a BcsResponse. Session-scoped calls take a session guid
 * string, and added-session calls take an event guid. Each Accept method takes at least one
 * optional nullable queue item id.
 */
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using System.Collections.Generic;
using System.Threading.Tasks;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

namespace BellaLin.Quavovio.DataConnectorClasses.Interfaces
{
    public interface IBcsDataConnectorClient
    {
        /// <summary>
        /// Six queues expose a read-only last item id here; the continue, movement, section,
        /// settings and added-session queues have none, though their Accept methods still take one.
        /// </summary>
        int LastInitDataQueueItemId { get; }
        int LastResultQueueItemId { get; }
        int LastParticipationQueueItemId { get; }
        int LastPlayerDataQueueItemId { get; }
        int LastHandrecordQueueItemId { get; }
        int LastTdCallQueueItemId { get; }
        int TimeOutInMilliSeconds { get; set; }
        bool IsMonitoring { get; set; }
        /// <summary>
        /// IsDummy is get-only, whereas IsMonitoring and the timeout can be set by callers.
        /// </summary>
        bool IsDummy { get; }
        Task<BcsResponse> ConnectAsync();
        Task<BcsResponse> Ping();
        Task<BcsResponse> PollForInitDataAsync();
        Task<BcsResponse> PollForContinueDataAsync();
        Task<BcsResponse> PollForSectionUpdateDataAsync(string sessionGuid);
        /// <summary>
        /// Only the results and td-call polls take the extra all flag.
        /// </summary>
        Task<BcsResponse> PollForResultsAsync(string sessionGuid, bool all);
        Task<BcsResponse> PollForPlayerDataAsync(string sessionGuid);
        Task<BcsResponse> PollForParticipationsAsync(string sessionGuid);
        Task<BcsResponse> PollForHandrecordsAsync(string sessionGuid);
        Task<BcsResponse> PollForMovementUpdateDataAsync(string sessionGuid);
        /// <summary>
        /// Keyed by event guid rather than session guid, matching AcceptAddedSessionData.
        /// </summary>
        Task<BcsResponse> PollForAddedSessionAsync(string eventGuid);
        /// <summary>
        /// The two settings kinds are polled separately but acknowledged together by
        /// AcceptQuavovioSettingsUpdateData, which takes one optional id per kind.
        /// </summary>
        Task<BcsResponse> PollForQuavovio2SettingsUpdateDataAsync(string sessionGuid);
        Task<BcsResponse> PollForQuavovio3SettingsUpdateDataAsync(string sessionGuid);
        Task<BcsResponse> PollForTdCallStatusUpdateDataAsync(string sessionGuid, bool all);
        Task<BcsResponse> SendResultsAsync(IEnumerable<ResultDTO> dtos, string sessionGuid);
        /// <summary>
        /// Takes no arguments, so retries draw on batches the client keeps itself;
        /// TakeRefusedResults returns refused batches synchronously.
        /// </summary>
        Task<BcsResponse> RetrySendEnqueuedResults();
        List<RefusedResultBatch> TakeRefusedResults();
        /// <summary>
        /// Player data, handrecords and td-call updates are sent without a session guid, unlike
        /// results and participations.
        /// </summary>
        Task<BcsResponse> SendPlayerDataAsync(IEnumerable<PlayerDataDTO> dtos);
        Task<BcsResponse> SendParticipationsAsync(IEnumerable<ParticipationDTO> dtos, string sessionGuid);
        Task<BcsResponse> SendHandrecordsAsync(IEnumerable<HandrecordDTO> dtos);
        Task<BcsResponse> SendTdCallStatusUpdatesAsync(IEnumerable<TdCallDTO> dtos);

        Task<BcsResponse> AcceptInitData(int? lastInitDataQueueItemId = null);
        Task<BcsResponse> AcceptContinueData(int? lastContinueDataQueueItemId = null);
        Task<BcsResponse> AcceptMovementUpdateData(string sessionGuid, int? lastMovementUpdateDataQueueItemId = null);
        Task<BcsResponse> AcceptQuavovioSettingsUpdateData(string sessionGuid, int? lastQuavovio2SettingsUpdateDataQueueItemId = null, int? lastQuavovio3SettingsUpdateDataQueueItemId = null);
        Task<BcsResponse> AcceptSectionUpdateData(string sessionGuid, int? lastSectionUpdateDataQueueItemId = null);
        Task<BcsResponse> AcceptAddedSessionData(string eventGuid, int? lastAddedSessionQueueItemId = null);
        Task<BcsResponse> AcceptResults(string sessionGuid, int? lastResultQueueItemId = null);
        /// <summary>
        /// Keyed by organization id, even though PollForPlayerDataAsync takes a session guid.
        /// </summary>
        Task<BcsResponse> AcceptPlayerData(string organizationId, int? lastPlayerDataQueueItemId = null);
        Task<BcsResponse> AcceptParticipations(string sessionGuid, int? lastParticipationQueueItemId = null);
        Task<BcsResponse> AcceptHandrecords(string sessionGuid, int? lastHandrecordQueueItemId = null);
        Task<BcsResponse> AcceptTdCallStatusData(string sessionGuid, int? lastTdCallQueueItemId = null);

        Task<BcsResponse> GetMovementAsync(string sessionGuid, string sectionLetters);
        Task<BcsResponse> GetPlayerAsync(string organizationId, string playerNumber);
        Task<BcsResponse> DisconnectAsync();
        Task<BcsResponse> PollForShutdownRequest();
        /// <summary>
        /// Both management calls take the same BCSManagementResponseDTO type.
        /// </summary>
        Task<BcsResponse> SetStatusInfo(BCSManagementResponseDTO info);
        Task<BcsResponse> SetAllSessionsInfo(BCSManagementResponseDTO info);
    }
}
