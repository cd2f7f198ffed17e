namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

/// <summary>
/// The checks the DTOs' Validate methods share; each adds a readable message to the list when it fails.
/// </summary>
internal static class DtoValidation
{
    /// <summary>
    /// Null, empty and whitespace-only values all fail this check.
    /// </summary>
    internal static void RequireText(List<string> messages, string value, string description)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            messages.Add($"{description} is empty.");
        }
    }

    /// <summary>
    /// Example: value 0 with minimum 1 adds "X is 0; it must be at least 1."
    /// </summary>
    internal static void RequireAtLeast(List<string> messages, int value, int minimum, string description)
    {
        if (value < minimum)
        {
            messages.Add($"{description} is {value}; it must be at least {minimum}.");
        }
    }

    /// <summary>
    /// A section's own guid and letters, and the guids, letters, table and round numbers of its tables and rounds.
    /// </summary>
    internal static void CheckSection(List<string> messages, string sessionGuid, string letters, IEnumerable<TableDTO> tables)
    {
        var section = $"Section '{letters}'";
        RequireText(messages, sessionGuid, $"{section}: SessionGuid");
        RequireText(messages, letters, $"{section}: the section letters");
        // A null table list and null entries are skipped without a message; only the items present
        // are checked.
        foreach (var table in (tables ?? []).Where(t => t != null))
        {
            // The names nest, so a message shows where the check failed, for example "Section 'A',
            // table 3, round 2: SessionGuid is empty."
            var tableName = $"{section}, table {table.TableNumber}";
            RequireText(messages, table.SessionGuid, $"{tableName}: SessionGuid");
            RequireText(messages, table.SectionLetters, $"{tableName}: SectionLetters");
            RequireAtLeast(messages, table.TableNumber, 1, $"{tableName}: TableNumber");
            foreach (var round in (table.Rounds ?? []).Where(r => r != null))
            {
                var roundName = $"{tableName}, round {round.RoundNumber}";
                RequireText(messages, round.SessionGuid, $"{roundName}: SessionGuid");
                RequireText(messages, round.SectionLetters, $"{roundName}: SectionLetters");
                RequireAtLeast(messages, round.TableNumber, 1, $"{roundName}: TableNumber");
                RequireAtLeast(messages, round.RoundNumber, 1, $"{roundName}: RoundNumber");
            }
        }
    }
}
