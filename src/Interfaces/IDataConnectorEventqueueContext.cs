/*
 * Defines a disposable event-queue store, scoped by a settable ClubId, that holds ForBCS records
 * to send to BCS and FromBCS records received from it. Readers fetch init, continue, movement,
 * section, new-session, settings and management data, plus new results, player data,
 * participations, handrecords and td calls from either side. Accept methods mark queued data as
 * handled per session and command up to an id. Other members clear or remove stored data.
 */
using BellaLin.Quavovio.DataConnectorClasses.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaLin.Quavovio.DataConnectorClasses.Interfaces
{
    public interface IDataConnectorEventqueueContext : IDisposable
    {
        string ClubId { get; set; }

        Task<List<ForBCS>> GetInitData();
        Task<List<ForBCS>> GetContinueData();

        Task<List<ForBCS>> GetMovementUpdateData(string sessionGuid);
        /// <summary>
        /// Section update and new-session reads return a single ForBCS, whereas movement updates
        /// return a list.
        /// </summary>
        Task<ForBCS> GetSectionUpdateData(string sessionGuid);

        Task<ForBCS> GetNewSessionData(string eventGuid);
        /// <summary>
        /// Each source has its own command enum, and upToId sets how far along the queue the
        /// acknowledgement reaches.
        /// </summary>
        Task AcceptQueueDataFromBcs(string sessionGuid, DataConnectorCommunicator.DataConnectorCommandsFromBCS command, int upToId);

        Task AcceptQueueDataFromScoringProgram(string sessionGuid, BellaLin.Quavovio.DataConnector.ScoringProgramClient.ScoringProgramDataConnectorCommands command, int upToId);
        Task<bool> ClearData();
        Task ClearEventqueueData(IEnumerable<string> sessionGuids);
        Task<List<FromBCS>> GetAllStatusInfo();
        Task<List<(string, List<string>)>> GetAllSessionGuidsFromMovementValidationData();

        Task<List<FromBCS>> GetNewHandrecordsFromBcs(string sessionGuid, bool all);
        Task<List<FromBCS>> GetNewParticipationsFromBcs(string sessionGuid, bool all);
        Task<List<FromBCS>> GetNewPlayerDataFromBcs(string sessionGuid, bool all);
        Task<List<FromBCS>> GetNewResultsFromBcs(string sessionGuid, bool all);
        Task<List<FromBCS>> GetNewTdCallsFromBcs(string sessionGuid, bool all);

        /// <summary>
        /// Only the handrecord, participation and player-data readers from the scoring program
        /// default all to false; the other readers require it.
        /// </summary>
        Task<List<ForBCS>> GetNewHandrecordsFromScoringProgram(string sessionGuid, bool all = false);
        Task<List<ForBCS>> GetNewParticipationsFromScoringProgram(string sessionGuid, bool all = false);
        Task<List<ForBCS>> GetNewPlayerDataFromScoringProgram(string sessionGuid, bool all = false);
        Task<List<ForBCS>> GetNewResultsFromScoringProgram(string sessionGuid, bool all);
        Task<List<ForBCS>> GetNewTdCallsFromScoringProgram(string sessionGuid, bool all);
        Task<ForBCS> GetNewQuavovio2SettingsFromScoringProgram(string sessionGuid);
        Task<ForBCS> GetNewQuavovio3SettingsFromScoringProgram(string sessionGuid);
        Task<ForBCS> GetNewManagementRequestFromScoringProgram();

        Task RemoveStatusItems();
        Task RemoveAllSetSessionRecords();
        // Drop movement & player data tied to sessions that were deleted.
        Task RemovePlayerDataForDeletedSessions(IEnumerable<string> deletedEventGuids);

        Task RemoveMovementDataForDeletedSessions(IEnumerable<string> deletedEventGuids);

        Task<FromBCS> GetSingleStatusInfo();

        Task ResetManagementRequests();
        
        /// <summary>
        /// Accepts only types that derive from EntityBase and also implement IClubId, and reports
        /// the outcome as a bool.
        /// </summary>
        Task<bool> StoreRequest<TEntity>(TEntity entity) where TEntity : EntityBase, IClubId;
    }
}
