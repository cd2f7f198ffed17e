/*
 * Movement data of a session as a tree: SessionDTO holds scoring groups, which hold sections,
 * which hold tables with their rounds. Each round gives the pairs and the board range for one
 * table in one round. Validation runs top-down: a full SessionDTO.Validate validates each scoring
 * group, which hands each section to DtoValidation.CheckSection. The session check then looks for
 * section letters repeated across the whole session. SectionUpdateDTO is checked like a section
 * plus its players and participations, and CreateFromSectionUpdateDTO turns it into a SectionDTO.
 */
using System.Text.Json.Serialization;

namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

public class RoundDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int TableNumber { get; set; }
    public int RoundNumber { get; set; }
    public int PairNS { get; set; }
    public int PairEW { get; set; }
    public int LowBoardNumber { get; set; }
    public int HighBoardNumber { get; set; }

    public RoundDTO Clone()
    {
        // MemberwiseClone copies shallowly, but every member is a string or an int, so the clone
        // shares no changeable state with the original.
        return (RoundDTO)MemberwiseClone();
    }
}

public class TableDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }
    public int TableNumber { get; set; }
    public int ConnectionMode { get; set; }
    public bool KeepQuavoviosAlive { get; set; }
    public RoundDTO[] Rounds { get; set; }
}

public class SectionDTO
{
    public string SessionGuid { get; set; }
    public string Letters { get; set; }
    public int ScoringGroupNumber { get; set; }
    public int Winners { get; set; }
    public bool IsCombiSection { get; set; }
    public bool HasExplicitParticipations { get; set; }
    public bool KeepQuavoviosAlive { get; set; }
    public TableDTO[] Tables { get; set; }

    /// <summary>
    /// Only the fields SectionDTO also has are copied. ScoringGroupScoringMethod, MissingPair,
    /// GameType, both pair-section letters, IsDeleted, AddedPlayers and Participations are dropped.
    /// Tables is the same array reference, so changes to it or to its TableDTOs show in both
    /// objects.
    /// </summary>
    public static SectionDTO CreateFromSectionUpdateDTO(SectionUpdateDTO update)
    {
        ArgumentNullException.ThrowIfNull(update);
        return new SectionDTO
        {
            SessionGuid = update.SessionGuid,
            Letters = update.Letters,
            ScoringGroupNumber = update.ScoringGroupNumber,
            Winners = update.Winners,
            IsCombiSection = update.IsCombiSection,
            HasExplicitParticipations = update.HasExplicitParticipations,
            KeepQuavoviosAlive = update.KeepQuavoviosAlive,
            Tables = update.Tables
        };
    }
}

public class SectionUpdateDTO
{
    public string SessionGuid { get; set; }
    public string Letters { get; set; }
    public int ScoringGroupNumber { get; set; }
    public int ScoringGroupScoringMethod { get; set; }
    public int MissingPair { get; set; }
    public int Winners { get; set; }
    public int GameType { get; set; }
    public bool IsCombiSection { get; set; }
    public bool HasExplicitParticipations { get; set; }
    public bool KeepQuavoviosAlive { get; set; }
    public string NorthSouthPairSectionLetters { get; set; }
    public string EastWestPairSectionLetters { get; set; }
    public bool IsDeleted { get; set; }
    public TableDTO[] Tables { get; set; }
    public PlayerDataDTO[] AddedPlayers { get; set; }
    public ParticipationDTO[] Participations { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// The section as SectionDTO would be checked, plus its added players and its participations; the latter may carry
    /// both a player number and a name, as the BCS side (BcsRequestHandler) accepts them for a section update.
    /// </summary>
    public bool Validate()
    {
        ValidationMessages.Clear();
        DtoValidation.CheckSection(ValidationMessages, SessionGuid, Letters, Tables);
        // Null players are skipped, and each player's messages are added unchanged, without a
        // section prefix.
        foreach (var player in (AddedPlayers ?? []).Where(p => p != null && !p.Validate()))
        {
            ValidationMessages.AddRange(player.ValidationMessages);
        }
        // Null participations are skipped; the messages of the others are added as they stand.
        foreach (var participation in (Participations ?? []).Where(p => p != null && !p.Validate(true)))
        {
            ValidationMessages.AddRange(participation.ValidationMessages);
        }
        return ValidationMessages.Count == 0;
    }
}

public class ScoringGroupDTO
{
    public string SessionGuid { get; set; }
    public int ScoringGroupNumber { get; set; }
    /// <summary>
    /// Validate does not read IsDeleted, so a deleted group is checked like any other.
    /// </summary>
    public bool IsDeleted { get; set; }
    public SectionDTO[] Sections { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate()
    {
        ValidationMessages.Clear();
        // The label carries the group number, e.g. "Scoring group 2: SessionGuid".
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"Scoring group {ScoringGroupNumber}: SessionGuid");
        foreach (var section in (Sections ?? []).Where(s => s != null))
        {
            // CheckSection is given only the section's own guid, letters and tables. The group's
            // SessionGuid is not passed to it, so the two guids are not matched here.
            DtoValidation.CheckSection(ValidationMessages, section.SessionGuid, section.Letters, section.Tables);
        }
        return ValidationMessages.Count == 0;
    }
}

public class SessionDTO
{
    public string SessionGuid { get; set; }
    public string Name { get; set; }
    public ScoringGroupDTO[] ScoringGroups { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// With <paramref name="sessionLevelOnly"/> only the session's own data (its guid, at least one scoring group) is checked,
    /// as InitDTO does for all its sessions at once; otherwise also its scoring groups, sections, tables and rounds.
    /// </summary>
    public bool Validate(bool sessionLevelOnly)
    {
        ValidationMessages.Clear();
        DtoValidation.RequireText(ValidationMessages, SessionGuid, "SessionGuid");
        // A null or empty array gives the "no scoring group" message even with sessionLevelOnly.
        var scoringGroups = (ScoringGroups ?? []).Where(sg => sg != null).ToList();
        if (scoringGroups.Count == 0)
        {
            ValidationMessages.Add("The session has no scoring group.");
        }
        if (!sessionLevelOnly)
        {
            // Scoring-group messages are appended without any prefix naming the group.
            foreach (var scoringGroup in scoringGroups.Where(sg => !sg.Validate()))
            {
                ValidationMessages.AddRange(scoringGroup.ValidationMessages);
            }
            // Letters are compared across all groups with ordinal, case-sensitive grouping. A
            // section "A" in group 1 and another "A" in group 2 give "Section 'A' occurs 2 times
            // in the session.". Two sections with null Letters also group together and print as
            // "Section ''".
            var repeatedLetters = scoringGroups
                .SelectMany(sg => (sg.Sections ?? []).Where(s => s != null))
                .GroupBy(s => s.Letters)
                .Where(g => g.Count() > 1);
            foreach (var letters in repeatedLetters)
            {
                ValidationMessages.Add($"Section '{letters.Key}' occurs {letters.Count()} times in the session.");
            }
        }
        return ValidationMessages.Count == 0;
    }
}
