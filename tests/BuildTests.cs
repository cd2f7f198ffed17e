/*
 * Exercises three building blocks directly, with no service involved.
 * DtoHelper.CalculateOptimalContracts fills a hand record's double-dummy trick counts in place.
 * DataConnectorMovement.Validate reports movement errors under one or two winners. Two
 * ServerAccessGate objects share one SemaphoreSlim. Each test builds its input inline and asserts
 * on the returned error list, the changed DTO, or the gate's answers and refusal callback.
 */
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using Xunit;

namespace BellaLin.Quavovio.DataConnector.Tests;

public class BuildTests
{
    [Fact]
    public async Task CalculateOptimalContractsFillsTheDoubleDummyTable()
    {
        // Each hand holds one whole suit: the side holding the trump suit takes all 13 tricks, and in notrump
        // the defender on lead runs his suit.
        var all = "AKQJT98765432";
        // Spades and diamonds sit with North and South, hearts and clubs with East and West. With
        // spades as trumps, North or South declaring ruffs every lead and takes 13, while East or
        // West take 0. In notrump the player on the declarer's left leads a thirteen-card suit and
        // runs it, so every declarer takes 0.
        var handrecord = new HandrecordDTO
        {
            SessionGuid = "s1", SectionLetters = "A", ScoringGroupNumber = 1, BoardNumber = 1,
            NorthSpades = all, NorthHearts = "", NorthDiamonds = "", NorthClubs = "",
            EastSpades = "", EastHearts = all, EastDiamonds = "", EastClubs = "",
            SouthSpades = "", SouthHearts = "", SouthDiamonds = all, SouthClubs = "",
            WestSpades = "", WestHearts = "", WestDiamonds = "", WestClubs = all
        };

        // The list holds the one DTO, and the asserts read that same instance, so the trick counts
        // are written into it rather than returned.
        await DtoHelper.CalculateOptimalContracts([handrecord]);

        // Each array is ordered North, East, South, West.
        Assert.Equal([13, 0, 13, 0], new[] { handrecord.DoubleDummyNorthSpades, handrecord.DoubleDummyEastSpades, handrecord.DoubleDummySouthSpades, handrecord.DoubleDummyWestSpades });
        Assert.Equal([0, 13, 0, 13], new[] { handrecord.DoubleDummyNorthHearts, handrecord.DoubleDummyEastHearts, handrecord.DoubleDummySouthHearts, handrecord.DoubleDummyWestHearts });
        Assert.Equal([13, 0, 13, 0], new[] { handrecord.DoubleDummyNorthDiamonds, handrecord.DoubleDummyEastDiamonds, handrecord.DoubleDummySouthDiamonds, handrecord.DoubleDummyWestDiamonds });
        Assert.Equal([0, 13, 0, 13], new[] { handrecord.DoubleDummyNorthClubs, handrecord.DoubleDummyEastClubs, handrecord.DoubleDummySouthClubs, handrecord.DoubleDummyWestClubs });
        Assert.Equal([0, 0, 0, 0], new[] { handrecord.DoubleDummyNorthNoTrump, handrecord.DoubleDummyEastNoTrump, handrecord.DoubleDummySouthNoTrump, handrecord.DoubleDummyWestNoTrump });
    }

    [Fact]
    public void MovementValidationReportsAPairPlayingTwiceInARound()
    {
        // Board ranges follow the round (round 1 gets boards 1 and 2, round 2 boards 3 and 4), so
        // only the pair assignments can make these movements fail.
        RoundDTO Round(int table, int round, int ns, int ew) => new()
        {
            SessionGuid = "s1", SectionLetters = "A", TableNumber = table, RoundNumber = round, PairNS = ns, PairEW = ew,
            LowBoardNumber = round * 2 - 1, HighBoardNumber = round * 2
        };
        var sound = new DataConnectorMovement("A", "s1", DataConnectorMovement.NumberOfWinners.One, false,
            [Round(1, 1, 1, 2), Round(2, 1, 3, 4), Round(1, 2, 1, 4), Round(2, 2, 3, 2)]);
        // In round 1 pair 1 sits North-South at table 1 and East-West at table 2, which gives the
        // single expected error.
        var twice = new DataConnectorMovement("A", "s1", DataConnectorMovement.NumberOfWinners.One, false,
            [Round(1, 1, 1, 2), Round(2, 1, 3, 1)]);

        Assert.Empty(sound.Validate());
        Assert.Contains("pair 1 plays 2 times", Assert.Single(twice.Validate()).ErrorMessage);
    }

    [Fact]
    public void TwoWinnerMovementKeepsNorthSouthAndEastWestPairNumbersApart()
    {
        // Table 2 has low board 3 above high board 2, and pairs 1 and 2 each appear once
        // North-South and once East-West in round 1.
        var rounds = new RoundDTO[]
        {
            new() { TableNumber = 1, RoundNumber = 1, PairNS = 1, PairEW = 2, LowBoardNumber = 1, HighBoardNumber = 2 },
            new() { TableNumber = 2, RoundNumber = 1, PairNS = 2, PairEW = 1, LowBoardNumber = 3, HighBoardNumber = 2 }
        };

        // With one winner the pair numbers share one pool, so pairs 1 and 2 each play twice. The
        // expected 3 errors are those two plus the board range.
        var oneWinner = new DataConnectorMovement("A", "s1", DataConnectorMovement.NumberOfWinners.One, false, rounds).Validate();
        // With two winners North-South and East-West numbers are counted apart, leaving only the
        // board range error.
        var twoWinners = new DataConnectorMovement("A", "s1", DataConnectorMovement.NumberOfWinners.Two, false, rounds).Validate();

        Assert.Equal(3, oneWinner.Count);
        Assert.Contains("low board 3 is above high board 2", Assert.Single(twoWinners).ErrorMessage);
    }

    [Fact]
    public async Task ServerAccessGateRefusesASecondCallerUntilTheFirstReleases()
    {
        var refusals = new List<(string caller, string holder)>();
        // Both gates take the same semaphore with a count of 1, so whichever gate holds it shuts
        // the other out.
        var shared = new SemaphoreSlim(1, 1);
        var first = new ServerAccessGate(50, null, (caller, holder) => refusals.Add((caller, holder)), shared, null);
        var second = new ServerAccessGate(50, null, (caller, holder) => refusals.Add((caller, holder)), shared, null);

        Assert.True(await first.GetServerAccessAsync(null, "first"));
        // The refusal callback receives the refused caller's name first and the holder's name
        // second.
        Assert.False(await second.GetServerAccessAsync(null, "second"));
        Assert.Equal(("second", "first"), Assert.Single(refusals));

        // Releasing through the first gate frees the shared semaphore, so the second gate's next
        // request succeeds.
        first.ReleaseServerAccess();
        Assert.True(await second.GetServerAccessAsync(null, "second"));
    }
}
