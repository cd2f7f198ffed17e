/*
 * Seat directions at a table, and which side a score belongs to.
 */
namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

public enum TableDirection
{
    North,
    East,
    South,
    West
}

public enum ScoringDirection
{
    NorthSouth = 1,
    EastWest = 2,
    Both
}
