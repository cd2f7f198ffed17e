/*
 * Defines a disposable validation store, scoped by a settable ClubId, for player data per session
 * and player number and movement data per session and section letters. It also looks up section
 * and scoring-group ids and updates them.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaLin.Quavovio.DataConnectorClasses.Interfaces
{
    public interface IDataConnectorValidationContext : IDisposable
    {
        string ClubId { get; set; }

        Task<bool> ClearData();

        Task<bool> AddOrUpdatePlayerData(string sessionGuid, IEnumerable<PlayerData> entities);
        Task<Dictionary<string, PlayerData>> GetPlayerNumbers(string sessionGuid);
        Task<List<PlayerData>> GetPlayer(string sessionGuid, string playerNumber);

        /// <summary>
        /// sectionLetters is optional and defaults to null.
        /// </summary>
        Task<bool> DeleteMovementValidationData(string sessionGuid, string? sectionLetters = null);


        Task<List<MovementData>> GetMovementValidationData(string sessionGuid);

        Task<(List<string> SectionLetters, List<int> ScoringGroupNumbers)> GetSectionLettersAndScoringGroupNumbersForEvent(string eventGuid);
        /// <summary>
        /// This overload narrows the lookup to one section and may return null, unlike the
        /// list-returning overload above.
        /// </summary>
        Task<MovementData?> GetMovementValidationData(string sessionGuid, string sectionLetters);
        Task<List<(string SessionGuid, string SectionLetters)>> GetSectionIdsForScoringGroup(string sessionGuid, int scoringGroupNumber);

        Task<bool> AddOrReplacePlayerData(string sessionGuidForReplacement, IEnumerable<PlayerData> entitiesToAdd);
        Task<bool> StoreMovementData(IEnumerable<MovementData> entities);

        /// <summary>
        /// Each tuple pairs a section's session guid and letters with the scoring group id it
        /// should receive.
        /// </summary>
        Task UpdateScoringGroupIdsForSections(List<(string SessionGuid, string SectionLetters, int ScoringGroupId)> sectionIdsInUpdatedScoringGroups);
    }
}
