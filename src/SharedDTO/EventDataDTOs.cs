/*
 * Carries results, TD calls, player data, participations and hand records between BCS and the data
 * connector. Each type's Validate clears its ValidationMessages, refills them through the
 * DtoValidation checks and returns true only when none failed. The messages are left out of JSON,
 * so on an object they mean something only after its own Validate has run. HandrecordDTO also
 * reads each holding into CardEnum bit flags to count every hand's cards and to find cards dealt
 * twice.
 */
using System.Numerics;
using System.Text.Json.Serialization;
using BellaLin.Bridge.Net5.Enums;
using BellaLin.Bridge.Net5.Extensions;

namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

/// <summary>
/// One board's result at a table in a round, between the given pairs.
/// </summary>
public class ResultDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int TableNumber { get; set; }
    public int RoundNumber { get; set; }
    public int BoardNumber { get; set; }
    /// <summary>A <see cref="SharedDTO.ScoringDirection"/> value: NorthSouth, EastWest or Both.</summary>
    public int ScoringDirection { get; set; }
    public int PairNorthSouth { get; set; }
    public int PairEastWest { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Not serialized, so the messages stay with the side that ran Validate.
    /// </summary>
    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate()
    {
        // Cleared first, so a second Validate does not repeat the messages of the first.
        ValidationMessages.Clear();
        var result = $"Result for {this}";
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"{result}: SessionGuid");
        DtoValidation.RequireText(ValidationMessages, SectionLetters, $"{result}: SectionLetters");
        DtoValidation.RequireAtLeast(ValidationMessages, TableNumber, 1, $"{result}: TableNumber");
        DtoValidation.RequireAtLeast(ValidationMessages, RoundNumber, 1, $"{result}: RoundNumber");
        DtoValidation.RequireAtLeast(ValidationMessages, BoardNumber, 1, $"{result}: BoardNumber");
        // Casting any int to the enum succeeds, so IsDefined does the check: 1, 2 and 3 (Both
        // follows EastWest = 2) pass, while 0 or 4 fail.
        if (!Enum.IsDefined((SharedDTO.ScoringDirection)ScoringDirection))
        {
            ValidationMessages.Add($"{result}: ScoringDirection is {ScoringDirection}; it must be " +
                                   $"{(int)SharedDTO.ScoringDirection.NorthSouth} (NorthSouth), " +
                                   $"{(int)SharedDTO.ScoringDirection.EastWest} (EastWest) or " +
                                   $"{(int)SharedDTO.ScoringDirection.Both} (Both).");
        }
        return ValidationMessages.Count == 0;
    }

    public override string ToString()
    {
        // The letters prefix both numbers: letters "A", board 5, round 2 and table 3 give "board
        // A5 in round 2 on table A3".
        return $"board {SectionLetters}{BoardNumber} in round {RoundNumber} on table {SectionLetters}{TableNumber}";
    }
}

/// <summary>
/// A call from a table in a round; it names no board.
/// </summary>
public class TdCallDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int TableNumber { get; set; }
    public int RoundNumber { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate()
    {
        ValidationMessages.Clear();
        var tdCall = $"TD call on table {SectionLetters}{TableNumber} in round {RoundNumber}";
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"{tdCall}: SessionGuid");
        DtoValidation.RequireText(ValidationMessages, SectionLetters, $"{tdCall}: SectionLetters");
        DtoValidation.RequireAtLeast(ValidationMessages, TableNumber, 1, $"{tdCall}: TableNumber");
        DtoValidation.RequireAtLeast(ValidationMessages, RoundNumber, 1, $"{tdCall}: RoundNumber");
        return ValidationMessages.Count == 0;
    }
}

/// <summary>
/// Only SessionGuid is checked; the number, names and country code may be empty.
/// </summary>
public class PlayerDataDTO
{
    public string SessionGuid { get; set; }
    public string PlayerNumber { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CountryCode { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate()
    {
        ValidationMessages.Clear();
        // The player number only labels the message and may itself be empty.
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"Player data of '{PlayerNumber}': SessionGuid");
        return ValidationMessages.Count == 0;
    }
}

/// <summary>
/// One player's seat at a table in a round, identified by player number or last name.
/// </summary>
public class ParticipationDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int TableNumber { get; set; }
    /// <summary>May be 0 (read as round 1); table and round numbers elsewhere are at least 1.</summary>
    public int RoundNumber { get; set; }
    public TableDirection Direction { get; set; }
    public string PlayerNumber { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CountryCode { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate(bool allowBothPlayerNumberAndName)
    {
        ValidationMessages.Clear();
        var seat = $"Participation on table {SectionLetters}{TableNumber}-{Direction} in round {RoundNumber}";
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"{seat}: SessionGuid");
        DtoValidation.RequireText(ValidationMessages, SectionLetters, $"{seat}: SectionLetters");
        DtoValidation.RequireAtLeast(ValidationMessages, TableNumber, 1, $"{seat}: TableNumber");
        // The minimum is 0, so round 0 passes here.
        DtoValidation.RequireAtLeast(ValidationMessages, RoundNumber, 0, $"{seat}: RoundNumber");
        // Only PlayerNumber and LastName identify the player; a first name alone does not.
        var hasPlayerNumber = !string.IsNullOrWhiteSpace(PlayerNumber);
        var hasName = !string.IsNullOrWhiteSpace(LastName);
        // With the flag false, exactly one of the two is allowed; with it true, either one or
        // both.
        if (!hasPlayerNumber && !hasName)
        {
            ValidationMessages.Add($"{seat}: it has neither a player number nor a last name.");
        }
        else if (hasPlayerNumber && hasName && !allowBothPlayerNumberAndName)
        {
            ValidationMessages.Add($"{seat}: it has both a player number ({PlayerNumber}) and a last name ({LastName}); only one is allowed.");
        }
        return ValidationMessages.Count == 0;
    }
}

public class HandrecordDTO
{
    /// <summary>
    /// The suit order matches the holdings of each hand below, so one index picks both the name and
    /// the slot in dealt.
    /// </summary>
    private static readonly string[] SuitNames = ["spades", "hearts", "diamonds", "clubs"];

    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int ScoringGroupNumber { get; set; }
    public int BoardNumber { get; set; }
    public bool HasHandEvaluationData { get; set; }

    public string NorthSpades { get; set; }
    public string NorthHearts { get; set; }
    public string NorthDiamonds { get; set; }
    public string NorthClubs { get; set; }
    public string EastSpades { get; set; }
    public string EastHearts { get; set; }
    public string EastDiamonds { get; set; }
    public string EastClubs { get; set; }
    public string SouthSpades { get; set; }
    public string SouthHearts { get; set; }
    public string SouthDiamonds { get; set; }
    public string SouthClubs { get; set; }
    public string WestSpades { get; set; }
    public string WestHearts { get; set; }
    public string WestDiamonds { get; set; }
    public string WestClubs { get; set; }

    /// <summary>
    /// Validate does not check the double-dummy values.
    /// </summary>
    public int DoubleDummyNorthClubs { get; set; }
    public int DoubleDummyNorthDiamonds { get; set; }
    public int DoubleDummyNorthHearts { get; set; }
    public int DoubleDummyNorthSpades { get; set; }
    public int DoubleDummyNorthNoTrump { get; set; }
    public int DoubleDummyEastClubs { get; set; }
    public int DoubleDummyEastDiamonds { get; set; }
    public int DoubleDummyEastHearts { get; set; }
    public int DoubleDummyEastSpades { get; set; }
    public int DoubleDummyEastNoTrump { get; set; }
    public int DoubleDummySouthClubs { get; set; }
    public int DoubleDummySouthDiamonds { get; set; }
    public int DoubleDummySouthHearts { get; set; }
    public int DoubleDummySouthSpades { get; set; }
    public int DoubleDummySouthNoTrump { get; set; }
    public int DoubleDummyWestClubs { get; set; }
    public int DoubleDummyWestDiamonds { get; set; }
    public int DoubleDummyWestHearts { get; set; }
    public int DoubleDummyWestSpades { get; set; }
    public int DoubleDummyWestNoTrump { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// Besides guid, letters and board number: each hand holds 13 cards and no card occurs twice. A holding is read with the
    /// symbols of <see cref="DtoHelper.Cards"/> ("AKT4", "A K 10 4"); white space is skipped, an empty holding is a void.
    /// </summary>
    public bool Validate()
    {
        ValidationMessages.Clear();
        // Letters "B" and board 7 give "Handrecord of board B7".
        var board = $"Handrecord of board {SectionLetters}{BoardNumber}";
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"{board}: SessionGuid");
        DtoValidation.RequireText(ValidationMessages, SectionLetters, $"{board}: SectionLetters");
        DtoValidation.RequireAtLeast(ValidationMessages, BoardNumber, 1, $"{board}: BoardNumber");

        (string Name, string[] Holdings)[] hands =
        [
            ("North", [NorthSpades, NorthHearts, NorthDiamonds, NorthClubs]),
            ("East", [EastSpades, EastHearts, EastDiamonds, EastClubs]),
            ("South", [SouthSpades, SouthHearts, SouthDiamonds, SouthClubs]),
            ("West", [WestSpades, WestHearts, WestDiamonds, WestClubs])
        ];
        // dealt[suit] gathers the cards of that suit held by the hands checked so far.
        var dealt = new CardEnum[SuitNames.Length];
        foreach (var (name, holdings) in hands)
        {
            var cardsInHand = 0;
            for (var suit = 0; suit < SuitNames.Length; suit++)
            {
                CardEnum holding;
                try
                {
                    // A null holding is read as a void.
                    holding = (holdings[suit] ?? "").ToCardEnum(DtoHelper.Cards);
                }
                catch (FormatException e)
                {
                    ValidationMessages.Add($"{board}: {name} {SuitNames[suit]}: {e.Message}");
                    // An unreadable suit adds no cards, so the hand may also fail the count: 3
                    // unreadable cards plus 10 readable ones report 10.
                    continue;
                }
                // Each set bit is one card, so "AKT4" adds 4.
                cardsInHand += BitOperations.PopCount((uint)holding);
                // A bit set both in the earlier hands and in this holding is a card dealt twice;
                // the message names those cards.
                if ((dealt[suit] & holding) != CardEnum.None)
                {
                    ValidationMessages.Add($"{board}: {name} holds {dealt[suit] & holding} of {SuitNames[suit]} that another hand holds too.");
                }
                // Merged after the check, so the holding is never compared with itself.
                dealt[suit] |= holding;
            }
            // Counted over all four suits, so a void is fine when the other suits make 13.
            if (cardsInHand != 13)
            {
                ValidationMessages.Add($"{board}: {name} holds {cardsInHand} cards; a hand holds 13.");
            }
        }
        return ValidationMessages.Count == 0;
    }
}
