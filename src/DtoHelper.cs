using BellaLin.Bridge.Net5.Domain;
using BellaLin.Bridge.Net5.Enums;
using BellaLin.Bridge.Net5.Extensions;
using BellaLin.Bridge.Net5.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Framework.Net5.Extensions;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;

namespace BellaLin.Quavovio.DataConnectorClasses;

/// <summary>
/// Queries over one session's DTO tree, plus static helpers that compare, convert and merge DTOs.
/// Helpers that catch an exception log it to ErrorLogger and return null.
/// </summary>
public class DtoHelper
{
    public static ILoggingService ErrorLogger = LoggingProvider.GetLogger("ErrorLogger");
    /// <summary>
    /// Passed unchanged to every ToCardEnum call in ConvertToBridgeHandrecord, so changing it
    /// changes how every suit string of a handrecord is read.
    /// </summary>
    public const string Cards = "A,K,Q,J,10;T,9,8,7,6,5,4,3,2";

    private readonly SessionDTO _sessionDTO;

    public DtoHelper(SessionDTO sessionDTO)
    {
        _sessionDTO = sessionDTO ?? throw new ArgumentNullException(nameof(sessionDTO));
    }

    /// <summary>
    /// Get a single round within the session
    /// </summary>
    /// <param name="sectionLetters"></param>
    /// <param name="tableNumber"></param>
    /// <param name="roundNumber"></param>
    /// <returns></returns>
    public RoundDTO GetRound(string sectionLetters, int tableNumber, int roundNumber)
    {
        // Rounds come from all scoring groups of the session. Two rounds with the same section
        // letters, table and round make SingleOrDefault throw, and no match gives null.
        return (from round
                    in GetRounds()
                where round.SectionLetters == sectionLetters &&
                      round.TableNumber == tableNumber &&
                      round.RoundNumber == roundNumber
                select round
            ).SingleOrDefault();
    }

    public IEnumerable<SectionDTO> GetSections()
    {
        return from scoringGroup in _sessionDTO.ScoringGroups
            from section in scoringGroup.Sections
            select section;
    }

    public IEnumerable<TableDTO> GetTables()
    {
        return from section in GetSections()
            from table in section.Tables
            select table;
    }
    public IEnumerable<RoundDTO> GetRounds()
    {
        return from table in GetTables()
            from round in table.Rounds
            select round;
    }
    /// <summary>
    /// Lazy: each enumeration rebuilds the movements from the current DTOs.
    /// </summary>
    public IEnumerable<DataConnectorMovement> GetMovements()
    {
        return GetMovements(GetSections());
    }


    /// <summary>
    /// Builds the update to send for a section: header fields come from newMovement, and each table
    /// holds only its rounds from the first changed one on. Any exception gives null after it is
    /// logged, such as duplicate table numbers in originalMovement or a missing round number in a
    /// new table.
    /// </summary>
    public static SectionUpdateDTO CreateMovementUpdateDTO(SectionDTO originalMovement, SectionUpdateDTO newMovement)
    {
        try
        {
            /*
             * We can keep what we got from the sender, but we have to supplement the table info with the rounds from the original
             * table, since rounds are independent.
             * Otherwise, some participations get lost...
             * This is a TEMPORARY SOLUTION !!!!
             */
            var comparer = new RoundDtoComparer();

            var updDto = new SectionUpdateDTO
            {
                SessionGuid = newMovement.SessionGuid,
                ScoringGroupNumber = newMovement.ScoringGroupNumber,
                ScoringGroupScoringMethod = newMovement.ScoringGroupScoringMethod,
                Letters = newMovement.Letters,
                MissingPair = newMovement.MissingPair,
                Winners = newMovement.Winners,
                GameType = newMovement.GameType,
                IsCombiSection = newMovement.IsCombiSection,
                KeepQuavoviosAlive = newMovement.KeepQuavoviosAlive,
                NorthSouthPairSectionLetters = newMovement.NorthSouthPairSectionLetters,
                EastWestPairSectionLetters = newMovement.EastWestPairSectionLetters,
                HasExplicitParticipations = newMovement.HasExplicitParticipations,
                AddedPlayers = newMovement.AddedPlayers ?? Array.Empty<PlayerDataDTO>(),
                Participations = newMovement.Participations ?? Array.Empty<ParticipationDTO>()
            };

            var tableList = new List<TableDTO>();

            foreach (var newTable in newMovement.Tables.OrderBy(t => t.TableNumber))
            {
                var originalTable = originalMovement.Tables.SingleOrDefault(t => t.TableNumber == newTable.TableNumber);

                // The new movement has a table that was not previously defined, so we simply take the received data
                if (originalTable == null)
                {
                    // The new table object itself goes into the result, not a copy.
                    tableList.Add(newTable);
                    continue;
                }

                // Write stuff into sets to allow for easy comparison !
                var origRounds = new HashSet<RoundDTO>(originalTable.Rounds.OrderBy(r=>r.RoundNumber),comparer);
                var newRounds = new HashSet<RoundDTO>(newTable.Rounds.OrderBy(r=>r.RoundNumber),comparer);
                // The rounds of the new table that RoundDtoComparer matches with nothing in the
                // original. They are cloned so the result does not share them with newMovement.
                var extraRounds = newRounds.OrderBy(r=>r.RoundNumber).Except(origRounds,comparer).Select(dto => dto.Clone()).OrderBy(r=>r.RoundNumber).ToHashSet(comparer);

                // No round sent differs. If the new table has fewer rounds, empty rounds pad it to
                // the original's highest round. Example: original rounds 1 to 7 and unchanged new
                // rounds 1 to 5 add empty rounds 6 and 7. With the same number of rounds nothing
                // is added, and the table is left out of the update.
                if (!extraRounds.Any())
                {
                    // Starting after the highest round on the new movement, add empty rounds up to the highest round of the original table
                    var roundNr = newTable.Rounds.MaxOrDefault(r => r.RoundNumber) + 1;

                    while (roundNr <= originalTable.Rounds.MaxOrDefault(r => r.RoundNumber))
                    {
                        extraRounds.Add(new RoundDTO
                        {
                            SessionGuid = originalTable.SessionGuid,
                            SectionLetters = originalTable.SectionLetters,
                            TableNumber = originalTable.TableNumber,
                            RoundNumber = roundNr
                        });
                        roundNr++;
                    }
                }

                // The table is sent from its lowest changed round up to the new highest round,
                // with unchanged rounds in between taken from the new table. Example: new rounds 1
                // to 6 with 3 and 5 changed send rounds 3 to 6, with 4 and 6 cloned from the new
                // table and 1 and 2 left out. In the padding case lowest lies above highest and
                // nothing is filled.
                if (extraRounds.Any())
                {
                    // We now need to take from the new table any rounds that are missing from the extra rounds collection
                    var lowest = extraRounds.MinOrDefault(r => r.RoundNumber);
                    var highest = newRounds.MaxOrDefault(r => r.RoundNumber);

                    for (var roundNr = lowest; roundNr <= highest; roundNr++)
                    {
                        if (!extraRounds.Any(r => r.RoundNumber == roundNr))
                        {
                            // Single throws when the new table lacks this round number or has it
                            // twice, which turns the whole result into null.
                            extraRounds.Add(newRounds.Single(r=>r.RoundNumber == roundNr).Clone());
                        }
                    }
                    tableList.Add(new TableDTO
                    {
                        SessionGuid = originalTable.SessionGuid,
                        SectionLetters = originalTable.SectionLetters,
                        TableNumber = originalTable.TableNumber,
                        Rounds = extraRounds.ToArray()
                    });
                }
            }

            /*
             * Additional logic for situations where the master did all the changes, and the sendUpdates was set to only the doubleDummy participants.
             * In these cases, it may happen that pairs of tables got deleted.
             * We will check if tables in the original movement have been dropped in the new movement, and if they have been dropped, we will delete the corresponding tables
             * on the substitute.
             * Since the latter will always receive either a changelist, or a total update, this exercise will not be necessary, so it is tmeporary code, only used when there is no internet connection available.
             */
            var newTableNumbers = newMovement.Tables.Select(t => t.TableNumber).ToHashSet();
            // Dropped tables come after all tables of newMovement and carry no rounds.
            foreach (var original in originalMovement.Tables.Where(t => !newTableNumbers.Contains(t.TableNumber)).OrderBy(t=>t.TableNumber))
            {
                tableList.Add(new TableDTO
                {
                    SessionGuid = original.SessionGuid,
                    SectionLetters = original.SectionLetters,
                    TableNumber = original.TableNumber,
                    ConnectionMode = original.ConnectionMode,
                    KeepQuavoviosAlive = original.KeepQuavoviosAlive,
                    Rounds = Array.Empty<RoundDTO>()
                });
            }

            updDto.Tables = tableList.ToArray();
            return updDto;
        }
        catch (Exception e)
        {
            ErrorLogger.Error(e);
            return null;
        }

    }

    #region Helperfunctions creating new DTO's

    /// <summary>
    /// True only when an original exists, the update has no tables and its KeepQuavoviosAlive
    /// differs from the original's. The update is then changed in place, losing its participations
    /// and added players. updateDto and its Tables must not be null.
    /// </summary>
    public static bool TryMakeKeepAliveOnlyUpdate(SectionDTO originalMovement, SectionUpdateDTO updateDto)
    {
        if (originalMovement == null || updateDto.Tables.Any() || originalMovement.KeepQuavoviosAlive == updateDto.KeepQuavoviosAlive)
            return false;
            
        updateDto.Participations = Array.Empty<ParticipationDTO>();
        updateDto.AddedPlayers = Array.Empty<PlayerDataDTO>();
        return true;

    }

    #endregion



    /*
         * There may be some situations where a participationDTO may contain an empty playerNumber field.
         * That may happen when a movement is combined with details from a Trek file. In these cases, the detailed movement may contain
         * more participants than the Trek data does. So, in such cases, one of two scenarios can play :
         * 1) If we have additional information about them (Last name), we will retain those records, although we will strip the name info
         * 2) If we don't have anything at all, then we skip these records.
         */
    public static ParticipationDTO MakeValidatable(ParticipationDTO participation)
    {
        // If playerNumber is empty, but last nam also, then lets move on...
        if (participation.PlayerNumber.IsNullOrWhiteSpace() && participation.LastName.IsNullOrWhiteSpace()) return null;

        // If the plyerNumber is set, then we only need the player number, and no names at all. So, let us simply trim the other properties.
        if (!participation.PlayerNumber.IsNullOrWhiteSpace())
        {
            // The participation passed in is changed and returned, not a copy.
            participation.LastName = string.Empty;
            participation.FirstName = string.Empty;
            participation.CountryCode = string.Empty;
        }
        return participation;
    }
    /// <summary>
    /// Any other value throws. CompareParticipationsAgaintsSection calls this for every
    /// participation, so one unexpected direction makes the whole comparison throw instead of
    /// adding an issue.
    /// </summary>
    public static string GetTableDirectionDescription(TableDirection direction)
    {
        switch (direction)
        {
            case TableDirection.North:
                return "North";
            case TableDirection.South:
                return "South";
            case TableDirection.East:
                return "East";
            case TableDirection.West:
                return "West";
            default:
                throw new ArgumentOutOfRangeException("Direction");
        }
    }
    public static IEnumerable<DataConnectorMovement> GetMovements(IEnumerable<SectionDTO> sections)
    {
        // Winners 2 gives two winners, and every other value, 0 included, gives one. A section
        // also counts as combined when any of its tables has number 3598 or higher. The result is
        // lazy.
        var queryResults = from section in sections
            select new {section.SessionGuid, Section = section.Letters, section.Winners, IsCombi = section.IsCombiSection || section.Tables.Any(t=>t.TableNumber>=3598), Rounds = from table in section.Tables from round in table.Rounds select round};
        foreach (var q in queryResults)
        {
            yield return new DataConnectorMovement(q.Section, q.SessionGuid, q.Winners == 2 ? DataConnectorMovement.NumberOfWinners.Two : DataConnectorMovement.NumberOfWinners.One, q.IsCombi, q.Rounds);
        }
    }

    /// <summary>
    /// Retrieve the round on the table as refers to by the passed in ResultDTO
    /// </summary>
    /// <param name="section"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static RoundDTO GetRoundOnTable(SectionDTO section, ResultDTO result)
    {
        // Null when no round matches. More than one match, for example a table listed twice in the
        // section, makes SingleOrDefault throw.
        return (from tableRound in
                    from table in section.Tables
                    from rnd in table.Rounds
                    where table.SessionGuid == result.SessionGuid &&
                          table.SectionLetters == result.SectionLetters &&
                          table.TableNumber == result.TableNumber
                    select new { table, rnd }
                where tableRound.rnd.RoundNumber == result.RoundNumber
                select tableRound.rnd
        ).SingleOrDefault();
    }

    public static RoundDTO GetRoundOnTable(SectionDTO section, TdCallDTO tdCall)
    {
        // Same lookup as the ResultDTO overload, keyed on the TD call's session, section, table
        // and round.
        return (from tableRound in
                    from table in section.Tables
                    from rnd in table.Rounds
                    where table.SessionGuid == tdCall.SessionGuid &&
                          table.SectionLetters == tdCall.SectionLetters &&
                          table.TableNumber == tdCall.TableNumber
                    select new { table, rnd }
                where tableRound.rnd.RoundNumber == tdCall.RoundNumber
                select tableRound.rnd
        ).SingleOrDefault();
    }

    public static RoundDTO ExtractRound(ResultDTO result)
    {
        // Board numbers stay at their defaults; only the identity and the pairs are carried over.
        return new RoundDTO
        {
            SessionGuid = result.SessionGuid,
            SectionLetters = result.SectionLetters,
            TableNumber = result.TableNumber,
            RoundNumber = result.RoundNumber,
            PairNS = result.PairNorthSouth,
            PairEW = result.PairEastWest
        };
    }

    public static (int lowest, int highest) GetLowestAndHighestBoardNumber(SectionDTO section)
    {
        // A section without tables gives (0, 0), so CompareHandrecordAgaintsSection reports every
        // board for it.
        if (!section.Tables.Any())
            return (0, 0);

        var allNumbers = new List<int>((from table in section.Tables
                from round in table.Rounds
                from boardNumber in new[] { round.LowBoardNumber, round.HighBoardNumber }
                select boardNumber
            ));

        // The lowest is raised to at least 1 so that rounds with board 0 do not widen the range:
        // boards 0-0 and 4-6 give (1, 6).
        return (Math.Max(1, allNumbers.MinOrDefault(n => n)), allNumbers.MaxOrDefault(n => n));
    }

    /// <summary>
    /// Compare a roundDTO ( actual) with an expected ResultDTO 
    /// Every property within the expect Round must at least have a value provided by the result.
    /// </summary>
    /// <param name="expected"></param>
    /// <param name="actual"></param>
    /// <returns></returns>
    public static (bool valid, List<string> issues) CompareResultAgaintsRound(RoundDTO expected, ResultDTO actual)
    {
        var issues = new List<string>();
        if (expected.SessionGuid != actual.SessionGuid)
        {
            issues.Add($"Mismatch in Guid: expected '{expected.SessionGuid}', actual '{actual.SessionGuid}'");
        }

        if (expected.SectionLetters != actual.SectionLetters)
        {
            issues.Add($"Mismatch in section letters: expected '{expected.SectionLetters}', actual '{actual.SectionLetters}'");
        }

        if (expected.TableNumber != actual.TableNumber)
        {
            issues.Add($"Mismatch in table number: expected '{expected.TableNumber}', actual '{actual.TableNumber}'");
        }

        if (expected.RoundNumber != actual.RoundNumber)
        {
            issues.Add($"Mismatch in round number: expected '{expected.RoundNumber}', actual '{actual.RoundNumber}'");
        }

        // Both bounds are inclusive: a round with boards 4 to 6 accepts 4, 5 and 6, and board 7 is
        // reported as above the highest.
        if (expected.LowBoardNumber > actual.BoardNumber)
        {
            issues.Add($"Mismatch in lowest board: expected at least '{expected.LowBoardNumber}', actual '{actual.BoardNumber}'");
        }
        if (expected.HighBoardNumber < actual.BoardNumber)
        {
            issues.Add($"Mismatch in highest board: expected at most '{expected.HighBoardNumber}', actual '{actual.BoardNumber}'");
        }
        // A deleted result is not checked against the round's pairs.
        if (!actual.IsDeleted)
        {
            if (expected.PairNS != actual.PairNorthSouth)
            {
                issues.Add($"Mismatch in North-South pair : expected '{expected.PairNS}', actual '{actual.PairNorthSouth}'");
            }
            if (expected.PairEW != actual.PairEastWest)
            {
                issues.Add($"Mismatch in East-West pair: expected '{expected.PairEW}', actual '{actual.PairEastWest}'");
            }
        }

        return (!issues.Any(),issues);
        
    }
    /// <summary>
    /// Compare the Section on info within a Handrecord.
    /// The session, scoring group and letters must match, and the board number must lie within the boards played in the section.
    /// </summary>
    /// <param name="expected"></param>
    /// <param name="actual"></param>
    /// <returns></returns>
    public static (bool valid, List<string> issues) CompareHandrecordAgaintsSection(SectionDTO expected, HandrecordDTO actual)
    {
        var issues = new List<string>();
        if (expected.SessionGuid != actual.SessionGuid)
        {
            issues.Add($"Mismatch in Guid: expected '{expected.SessionGuid}', actual '{actual.SessionGuid}'");
        }
        // A handrecord isn't linked to specific tables. All that matters is that the section also exists
        if (expected.ScoringGroupNumber != actual.ScoringGroupNumber)
        {
            issues.Add($"Mismatch in scoringgroup id: expected '{expected.ScoringGroupNumber}', actual '{actual.ScoringGroupNumber}'");
        }

        if (expected.Letters != actual.SectionLetters)
        {
            issues.Add($"Mismatch in section letters: expected '{expected.Letters}', actual '{actual.SectionLetters}'");
        }

        var boardNumberBounds = GetLowestAndHighestBoardNumber(expected);

        if (actual.BoardNumber < boardNumberBounds.lowest || actual.BoardNumber > boardNumberBounds.highest)
        {
            issues.Add($"Mismatch in boardnumber: expected at least {boardNumberBounds.lowest} and at most {boardNumberBounds.highest}, " +
                       $"actual {actual.BoardNumber}");
        }

        return (!issues.Any(), issues);
    }

    public static async Task CalculateOptimalContracts(IEnumerable<HandrecordDTO> handrecords)
    {
        var bridgeHandrecordTuples = handrecords.Select(dto => (dto, convertedHr: ConvertToBridgeHandrecord(dto))).NotNull().ToList();

        await HandRecordHelper.CalculateOptimalContracts(bridgeHandrecordTuples.Select(hr => hr.convertedHr).ToList(), null, true);

        foreach (var tuple in bridgeHandrecordTuples)
        {
            var dto = tuple.dto;
            // Nullable .Value throws when a count was left unset, and the DTOs before the failing
            // one in the list have already been written.
            dto.DoubleDummyNorthClubs = tuple.convertedHr.OptimalTricksNorthClubs.Value;
            dto.DoubleDummyNorthDiamonds = tuple.convertedHr.OptimalTricksNorthDiamonds.Value;
            dto.DoubleDummyNorthHearts = tuple.convertedHr.OptimalTricksNorthHearts.Value;
            dto.DoubleDummyNorthSpades = tuple.convertedHr.OptimalTricksNorthSpades.Value;
            dto.DoubleDummyNorthNoTrump = tuple.convertedHr.OptimalTricksNorthNoTrump.Value;

            dto.DoubleDummyEastClubs = tuple.convertedHr.OptimalTricksEastClubs.Value;
            dto.DoubleDummyEastDiamonds = tuple.convertedHr.OptimalTricksEastDiamonds.Value;
            dto.DoubleDummyEastHearts = tuple.convertedHr.OptimalTricksEastHearts.Value;
            dto.DoubleDummyEastSpades = tuple.convertedHr.OptimalTricksEastSpades.Value;
            dto.DoubleDummyEastNoTrump = tuple.convertedHr.OptimalTricksEastNoTrump.Value;

            dto.DoubleDummySouthClubs = tuple.convertedHr.OptimalTricksSouthClubs.Value;
            dto.DoubleDummySouthDiamonds = tuple.convertedHr.OptimalTricksSouthDiamonds.Value;
            dto.DoubleDummySouthHearts = tuple.convertedHr.OptimalTricksSouthHearts.Value;
            dto.DoubleDummySouthSpades = tuple.convertedHr.OptimalTricksSouthSpades.Value;
            dto.DoubleDummySouthNoTrump = tuple.convertedHr.OptimalTricksSouthNoTrump.Value;

            dto.DoubleDummyWestClubs = tuple.convertedHr.OptimalTricksWestClubs.Value;
            dto.DoubleDummyWestDiamonds = tuple.convertedHr.OptimalTricksWestDiamonds.Value;
            dto.DoubleDummyWestHearts = tuple.convertedHr.OptimalTricksWestHearts.Value;
            dto.DoubleDummyWestSpades = tuple.convertedHr.OptimalTricksWestSpades.Value;
            dto.DoubleDummyWestNoTrump = tuple.convertedHr.OptimalTricksWestNoTrump.Value;
        }
    }

    public static BridgeHandrecord ConvertToBridgeHandrecord(HandrecordDTO handrecord)
    {
        try
        {
            // Vulnerability is derived from the board number alone. Any exception while reading
            // the suits is logged and gives null.
            return new BridgeHandrecord
            {
                Vulnerability = handrecord.BoardNumber.Vulnerability(),
                NorthSpades = handrecord.NorthSpades.ToCardEnum(Cards),
                NorthHearts = handrecord.NorthHearts.ToCardEnum(Cards),
                NorthDiamonds = handrecord.NorthDiamonds.ToCardEnum(Cards),
                NorthClubs = handrecord.NorthClubs.ToCardEnum(Cards),

                EastSpades = handrecord.EastSpades.ToCardEnum(Cards),
                EastHearts = handrecord.EastHearts.ToCardEnum(Cards),
                EastDiamonds = handrecord.EastDiamonds.ToCardEnum(Cards),
                EastClubs = handrecord.EastClubs.ToCardEnum(Cards),

                SouthSpades = handrecord.SouthSpades.ToCardEnum(Cards),
                SouthHearts = handrecord.SouthHearts.ToCardEnum(Cards),
                SouthDiamonds = handrecord.SouthDiamonds.ToCardEnum(Cards),
                SouthClubs = handrecord.SouthClubs.ToCardEnum(Cards),

                WestSpades = handrecord.WestSpades.ToCardEnum(Cards),
                WestHearts = handrecord.WestHearts.ToCardEnum(Cards),
                WestDiamonds = handrecord.WestDiamonds.ToCardEnum(Cards),
                WestClubs = handrecord.WestClubs.ToCardEnum(Cards)
            };

        }
        catch (Exception e)
        {
            ErrorLogger.Error(e);
            return null;
        }
    }

    /// <summary>
    /// Compare the participations against the section they refer to.
    /// Checks session, section letters, tables and rounds, and reports duplicate seats and duplicate player numbers.
    /// </summary>
    /// <param name="expected"></param>
    /// <param name="participations"></param>
    /// <returns></returns>
    public static (bool valid, List<string> issues) CompareParticipationsAgaintsSection(SectionDTO expected,IEnumerable<ParticipationDTO> participations)
    {
        // Round 0 and round 1 count as one round when looking for duplicate seats and players, so
        // a seat given once with round 0 and once with round 1 is reported.
        static int EffectiveRoundNumber(int roundNumber) => Math.Max(1, roundNumber);

        var issues = new List<string>();
        foreach (var actual in participations)
        {
            var tableDirection = GetTableDirectionDescription(actual.Direction);
            if (expected.SessionGuid != actual.SessionGuid)
            {
                issues.Add($"Mismatch in Guid in table {actual.SectionLetters}{actual.TableNumber}-{tableDirection}: " +
                           $"expected '{expected.SessionGuid}', actual '{actual.SessionGuid}'");
            }

            if (expected.Letters != actual.SectionLetters)
            {
                issues.Add($"Mismatch in section letters: expected '{expected.Letters}', actual '{actual.SectionLetters}'");
            }

            var expectedTable = expected.Tables.FirstOrDefault(t => t.TableNumber == actual.TableNumber);
            if (expectedTable == null)
            {
                issues.Add($"There is no table {expected.Letters}{actual.TableNumber}");
            }

            if (actual.RoundNumber > 1 && !expected.HasExplicitParticipations)
            {
                issues.Add($"Participation for table {expected.Letters}{actual.TableNumber}-{tableDirection} " +
                           $"has {nameof(ParticipationDTO.RoundNumber)} {actual.RoundNumber}, " +
                           $"but section {expected.Letters} does not have {nameof(SectionDTO.HasExplicitParticipations)} set. " +
                           $"Round numbers greater than one are only valid for sections with explicit participations.");
            }

            // Round 0 is not checked against the table's rounds. A table with null Rounds has
            // none, so any other round number is reported.
            if (actual.RoundNumber != 0 && expectedTable != null)
            {
                if ((expectedTable.Rounds ?? Array.Empty<RoundDTO>()).All(r => r.RoundNumber != actual.RoundNumber))
                {
                    issues.Add($"There is no round {actual.RoundNumber} on table {expected.Letters}{actual.TableNumber}");
                }
            }
        }

        // participations is enumerated three times in this method, so a lazy sequence is evaluated
        // again each time.
        foreach (var grp in participations.ToList().GroupBy(p => (p.SectionLetters, tableNumber: p.TableNumber, roundNumber: EffectiveRoundNumber(p.RoundNumber), direction: p.Direction)).Where(grp=>grp.Count()>1))
        {
            var direction = GetTableDirectionDescription(grp.Key.direction);
            issues.Add(
                $"More than one participation for table {grp.Key.SectionLetters}{grp.Key.tableNumber}{direction} in round {grp.Key.roundNumber} ({grp.Count()}) ");

        }   

        // Check for duplication, which is only allowed in case the playernumber is empty
        foreach (var grp in participations.Where(p=>!string.IsNullOrWhiteSpace(p.PlayerNumber)).GroupBy(p=>(p.PlayerNumber,roundNumber: EffectiveRoundNumber(p.RoundNumber))).Where(grp=>grp.Count()>1))
        {
            var tabledirs = string.Join(", ", grp.Select(p => $"{p.SectionLetters}{p.TableNumber}-{GetTableDirectionDescription(p.Direction)}"));
            issues.Add($"Duplicate ({grp.Count()}) playernumber: {grp.Key.PlayerNumber} in round {grp.Key.roundNumber} for {tabledirs}");
        }

        return (!issues.Any(), issues);
    }

    public static async Task<(SessionDTO[] sessions, PlayerDataDTO[] players, ParticipationDTO[] participations, HandrecordDTO[] handrecords, Quavovio2SettingsDTO[] bm2Settings, Quavovio3SettingsDTO[] bm3Settings)> ExtractEventData(AddSessionDTO addSessionDto)
    {
        // The single session of an AddSessionDTO is wrapped in an array so that both entry points
        // share one path.
        return await ExtractEventDataInternal(
            () => new[] { addSessionDto.Session },
            () => addSessionDto.PlayerData,
            () => addSessionDto.Participations,
            () => addSessionDto.Handrecords,
            () => addSessionDto.Quavovio2Settings,
            () => addSessionDto.Quavovio3Settings);
    }

    public static async Task<(SessionDTO[] sessions, PlayerDataDTO[] players, ParticipationDTO[] participations, HandrecordDTO[] handrecords, Quavovio2SettingsDTO[] bm2Settings, Quavovio3SettingsDTO[] bm3Settings)> ExtractEventData(InitDTO initDto)
    {
        return await ExtractEventDataInternal(
            () => initDto.Sessions,
            () => initDto.PlayerData,
            () => initDto.Participations,
            () => initDto.Handrecords,
            () => initDto.Quavovio2Settings,
            () => initDto.Quavovio3Settings);
    }

    private static async Task<(SessionDTO[] sessions, PlayerDataDTO[] players, ParticipationDTO[] participations, HandrecordDTO[] handrecords, Quavovio2SettingsDTO[] bm2Settings, Quavovio3SettingsDTO[] bm3Settings)> 
        ExtractEventDataInternal(Func<SessionDTO[]> getSessions, Func<PlayerDataDTO[]> getPlayers, Func<ParticipationDTO[]> getParticipations, Func<HandrecordDTO[]> getHandrecords, Func<Quavovio2SettingsDTO[]> getBm2Settings, Func<Quavovio3SettingsDTO[]> getBm3Settings)
    {
        // Sessions are returned as given, null included; every other null collection becomes an
        // empty array.
        var sessions = getSessions();
        var players = getPlayers() ?? Array.Empty<PlayerDataDTO>();
        var participations = getParticipations() ?? Array.Empty<ParticipationDTO>();
        var handrecords = getHandrecords() ?? Array.Empty<HandrecordDTO>();
        var bm2Settings = getBm2Settings() ?? Array.Empty<Quavovio2SettingsDTO>();
        var bm3Settings = getBm3Settings() ?? Array.Empty<Quavovio3SettingsDTO>();

        // Only handrecords without evaluation data are computed, in place. The flag is set only
        // after all of them succeed, so a failure leaves every one unflagged.
        var handrecordsWithoutEvaluation = handrecords.Where(hr => !hr.HasHandEvaluationData).ToList();
        if (handrecordsWithoutEvaluation.Count > 0)
        {
            await CalculateOptimalContracts(handrecordsWithoutEvaluation);
            handrecordsWithoutEvaluation.ForEach(hr => hr.HasHandEvaluationData = true);
        }

        return (sessions, players, participations, handrecords, bm2Settings, bm3Settings);
    }

    public static string GetEventGuid(InitDTO dto)
    {
        if (!dto.EventGuid.IsNullOrEmpty()) return dto.EventGuid;

        var sessions = dto.Sessions ?? Array.Empty<SessionDTO>();
        // With zero or several sessions there is no single id to fall back on, and the caller gets
        // an empty string.
        if (sessions.Length != 1) return string.Empty;

        // In this case, the sessionGuid of the only session ==  the desired event id !
        return sessions[0].SessionGuid;
    }
}
