/*
 * Builds a fixed set of data objects describing one small event for the tests. Each builder stamps
 * the same session GUID, and the section-level objects also carry the same section letters, so the
 * pieces fit together when sent to the service. Init combines the others into one payload: Session
 * wraps a section in a single scoring group, then player data and one deal are added. A test can
 * pass its own section through Init to Session and keep everything else unchanged.
 */
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

namespace BellaLin.Quavovio.DataConnector.Tests;

/// <summary>
/// One small event: one session, one scoring group, section "A" with two tables and two rounds, two players and one
/// deal.
/// </summary>
public static class TestEvent
{
    public const string EventGuid = "event-1";
    public const string SessionGuid = "session-1";
    public const string Letters = "A";

    /// <summary>
    /// The high board is always the low board plus one, so each round covers two boards: lowBoard 3
    /// gives boards 3 to 4.
    /// </summary>
    public static RoundDTO Round(int table, int round, int ns, int ew, int lowBoard) => new()
    {
        SessionGuid = SessionGuid, SectionLetters = Letters, TableNumber = table, RoundNumber = round,
        PairNS = ns, PairEW = ew, LowBoardNumber = lowBoard, HighBoardNumber = lowBoard + 1
    };

    public static TableDTO Table(int table, params RoundDTO[] rounds) => new()
    {
        SessionGuid = SessionGuid, SectionLetters = Letters, TableNumber = table, Rounds = rounds
    };

    // Two winners: NS pairs 1 and 2 stay, EW pairs 1 and 2 move; boards 1-2 and 3-4 swap tables.
    public static SectionDTO Section() => new()
    {
        SessionGuid = SessionGuid, Letters = Letters, ScoringGroupNumber = 1, Winners = 2,
        Tables = [Table(1, Round(1, 1, 1, 1, 1), Round(1, 2, 1, 2, 3)), Table(2, Round(2, 1, 2, 2, 3), Round(2, 2, 2, 1, 1))]
    };

    /// <summary>
    /// With no section given, the default Section() is used; the single scoring group is number 1,
    /// matching the section's and the deal's scoring group.
    /// </summary>
    public static SessionDTO Session(SectionDTO section = null) => new()
    {
        SessionGuid = SessionGuid, Name = "Monday pairs",
        ScoringGroups = [new ScoringGroupDTO { SessionGuid = SessionGuid, ScoringGroupNumber = 1, Sections = [section ?? Section()] }]
    };

    public static PlayerDataDTO[] Players() =>
    [
        new() { SessionGuid = SessionGuid, PlayerNumber = "1001", FirstName = "Ann", LastName = "North", CountryCode = "NL" },
        new() { SessionGuid = SessionGuid, PlayerNumber = "1002", FirstName = "Bob", LastName = "South", CountryCode = "NL" }
    ];

    /// <summary>
    /// The deal's board number defaults to 1, and its section letters and scoring group 1 match
    /// Section().
    /// </summary>
    public static HandrecordDTO Deal(int boardNumber = 1) => new()
    {
        SessionGuid = SessionGuid, SectionLetters = Letters, ScoringGroupNumber = 1, BoardNumber = boardNumber,
        NorthSpades = "KQ6", NorthHearts = "J83", NorthDiamonds = "A72", NorthClubs = "KQ95",
        EastSpades = "A95", EastHearts = "KT962", EastDiamonds = "Q4", EastClubs = "J76",
        SouthSpades = "JT84", SouthHearts = "A5", SouthDiamonds = "KJT8", SouthClubs = "A43",
        WestSpades = "732", WestHearts = "Q74", WestDiamonds = "9653", WestClubs = "T82"
    };

    /// <summary>
    /// Participations is empty, Commands is 0, and only board 1 gets a hand record, although the
    /// default section plays boards 1 to 4.
    /// </summary>
    public static InitDTO Init(SectionDTO section = null) => new()
    {
        EventGuid = EventGuid, Commands = 0, Sessions = [Session(section)], PlayerData = Players(),
        Participations = [], Handrecords = [Deal()]
    };

    /// <summary>
    /// The direction enum is sent as its integer value; for example, Result(1, 2, 3, direction, 1,
    /// 2) matches round 2 at table 1.
    /// </summary>
    public static ResultDTO Result(int table, int round, int board, ScoringDirection direction, int ns, int ew) => new()
    {
        SessionGuid = SessionGuid, SectionLetters = Letters, TableNumber = table, RoundNumber = round, BoardNumber = board,
        ScoringDirection = (int)direction, PairNorthSouth = ns, PairEastWest = ew
    };
}
