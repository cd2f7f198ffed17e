/*
 * Request payloads that carry an event's or a session's data, each with a Validate method.
 * Validate refills the payload's own ValidationMessages list and returns true only when that list
 * ends up empty. The list is left out of JSON. InitDTO checks only the session-level data of each
 * of its sessions and looks for repeated session guids. AddSessionDTO validates its single session
 * in full.
 */
using System.Text.Json.Serialization;

namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

public class InitDTO
{
    public string EventGuid { get; set; }
    public int Commands { get; set; }
    public SessionDTO[] Sessions { get; set; }
    public PlayerDataDTO[] PlayerData { get; set; }
    public ParticipationDTO[] Participations { get; set; }
    public HandrecordDTO[] Handrecords { get; set; }
    public Quavovio2SettingsDTO[] Quavovio2Settings { get; set; }
    public Quavovio3SettingsDTO[] Quavovio3Settings { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// The sessions level: at least one session, no session guid twice, each session's own data
    /// (<see cref="SessionDTO.Validate"/> with sessionLevelOnly; the caller validates each session in full afterwards).
    /// </summary>
    public bool Validate()
    {
        // Clearing first means a repeated call reports only the current data; without it, earlier
        // messages would stay and keep the result false.
        ValidationMessages.Clear();
        // Both a null array and null entries are dropped, so Sessions = [null] counts as no
        // session and gives the "no session" message.
        var sessions = (Sessions ?? []).Where(s => s != null).ToList();
        if (sessions.Count == 0)
        {
            ValidationMessages.Add("The initialization data holds no session.");
        }
        // Each message gets the session's name as a prefix: a session named "Evening" without
        // scoring groups gives "Session 'Evening': The session has no scoring group.". A null Name
        // prints as "Session ''".
        foreach (var session in sessions.Where(s => !s.Validate(true)))
        {
            ValidationMessages.AddRange(session.ValidationMessages.Select(message => $"Session '{session.Name}': {message}"));
        }
        // Blank guids are left out of this check. Grouping uses the default ordinal comparison, so
        // "abc" and "ABC" are not counted as repeats. Three sessions sharing one guid give a
        // single message, "... occurs 3 times.".
        foreach (var guid in sessions.Where(s => !string.IsNullOrWhiteSpace(s.SessionGuid)).GroupBy(s => s.SessionGuid).Where(g => g.Count() > 1))
        {
            ValidationMessages.Add($"Session guid '{guid.Key}' occurs {guid.Count()} times.");
        }
        return ValidationMessages.Count == 0;
    }
}

public class ContinueDTO
{
    public int Commands { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>No rule applies to the commands bit mask: always valid.</summary>
    public bool Validate()
    {
        ValidationMessages.Clear();
        return true;
    }
}

public class AddSessionDTO
{
    public string ClubId { get; set; }
    public SessionDTO Session { get; set; }
    public PlayerDataDTO[] PlayerData { get; set; }
    public ParticipationDTO[] Participations { get; set; }
    public HandrecordDTO[] Handrecords { get; set; }
    public Quavovio2SettingsDTO[] Quavovio2Settings { get; set; }
    public Quavovio3SettingsDTO[] Quavovio3Settings { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// Unlike InitDTO, this checks the session in full (sessionLevelOnly false). ClubId and the
    /// data arrays are not checked. A null Session is reported as a message, not thrown.
    /// </summary>
    public bool Validate()
    {
        ValidationMessages.Clear();
        if (Session == null)
        {
            ValidationMessages.Add("The added session is missing.");
        }
        else if (!Session.Validate(false))
        {
            ValidationMessages.AddRange(Session.ValidationMessages.Select(message => $"Session '{Session.Name}': {message}"));
        }
        return ValidationMessages.Count == 0;
    }
}
