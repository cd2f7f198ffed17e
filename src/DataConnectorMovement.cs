using System.ComponentModel.DataAnnotations;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

namespace BellaLin.Quavovio.DataConnectorClasses;

/// <summary>
/// The movement of one section, as the rounds of all its tables, checked before it is stored.
/// </summary>
public class DataConnectorMovement
{
    private readonly string _sessionGuid;
    private readonly NumberOfWinners _winners;
    private readonly List<RoundDTO> _rounds;

    public enum NumberOfWinners
    {
        One,
        Two
    }

    /// <param name="isCombi">A combined section; its rounds are checked by the same rules.</param>
    public DataConnectorMovement(string name, string sessionGuid, NumberOfWinners winners, bool isCombi, IEnumerable<RoundDTO> rounds)
    {
        Name = name;
        _sessionGuid = sessionGuid;
        _winners = winners;
        // The rounds are enumerated once here. Null gives a movement with no rounds, for which
        // Validate returns no faults.
        _rounds = (rounds ?? []).ToList();
    }

    public string Name { get; }

    /// <summary>
    /// The faults of the movement; empty when it is sound. Pair number 0 stands for no pair.
    /// </summary>
    public List<ValidationResult> Validate()
    {
        var results = new List<ValidationResult>();
        foreach (var round in _rounds.Where(r => r.LowBoardNumber > r.HighBoardNumber))
        {
            results.Add(new ValidationResult($"Table {Name}{round.TableNumber} round {round.RoundNumber}: low board {round.LowBoardNumber} is above high board {round.HighBoardNumber}."));
        }
        // With two winners, NS pair 1 and EW pair 1 are two pairs.
        foreach (var round in _rounds.Where(r => _winners == NumberOfWinners.One && r.PairNS > 0 && r.PairNS == r.PairEW))
        {
            results.Add(new ValidationResult($"Table {Name}{round.TableNumber} round {round.RoundNumber}: pair {round.PairNS} plays against itself."));
        }
        foreach (var roundGroup in _rounds.GroupBy(r => r.RoundNumber))
        {
            // Each table may appear once per round; a table listed twice is reported once, with
            // its count.
            foreach (var table in roundGroup.GroupBy(r => r.TableNumber).Where(g => g.Count() > 1))
            {
                results.Add(new ValidationResult($"Section {Name} ({_sessionGuid}) round {roundGroup.Key}: table {table.Key} occurs {table.Count()} times."));
            }
            // With one winner, NS and EW share one numbering, so pair 3 sitting NS at table 1 and
            // EW at table 2 in round 1 is reported as playing 2 times. With two winners the
            // direction is part of the key, and those are two pairs.
            var seats = _winners == NumberOfWinners.One
                ? roundGroup.SelectMany(r => new[] { ("", r.PairNS), ("", r.PairEW) })
                : roundGroup.SelectMany(r => new[] { ("NS ", r.PairNS), ("EW ", r.PairEW) });
            foreach (var pair in seats.Where(s => s.Item2 > 0).GroupBy(s => s).Where(g => g.Count() > 1))
            {
                results.Add(new ValidationResult($"Section {Name} ({_sessionGuid}) round {roundGroup.Key}: {pair.Key.Item1}pair {pair.Key.Item2} plays {pair.Count()} times."));
            }
        }
        return results;
    }
}
