/*
 * A management request holding only an int Command, and a response that describes an event: its
 * guid, a running flag, two file paths and per-session information with section letters. The
 * response's Validate checks text fields of that session information, collecting messages in a
 * list that JSON ignores.
 */
using System.Text.Json.Serialization;

namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

public class BCSManagementRequestDTO
{
    public int Command { get; set; }
}

public class BCSManagementResponseDTO
{
    public string EventGuid { get; set; }
    public bool IsRunning { get; set; }
    public string ScoringFilePath { get; set; }
    public string DataConnectorFilePath { get; set; }
    public SessionInfoDTO[] SessionInformation { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// The guids and letters of the session information. A missing SessionInformation is no error here:
    /// SetAllSessions reports it itself, SetStatus does without.
    /// </summary>
    public bool Validate()
    {
        // Null session entries and null sections are skipped silently, and so is a null Sections
        // array.
        ValidationMessages.Clear();
        foreach (var session in (SessionInformation ?? []).Where(s => s != null))
        {
            // Each label names the session, for example "Session information 'Pairs': EventGuid".
            // A null SessionName gives "Session information ''". SessionDateTime is not checked at
            // all.
            var name = $"Session information '{session.SessionName}'";
            DtoValidation.RequireText(ValidationMessages, session.EventGuid, $"{name}: EventGuid");
            DtoValidation.RequireText(ValidationMessages, session.SessionGuid, $"{name}: SessionGuid");
            foreach (var section in (session.Sections ?? []).Where(s => s != null))
            {
                DtoValidation.RequireText(ValidationMessages, section.SectionLetters, $"{name}: SectionLetters of a section");
            }
        }
        return ValidationMessages.Count == 0;
    }
}

public class SessionInfoDTO
{
    public string EventGuid { get; set; }
    public string SessionGuid { get; set; }
    public DateTime SessionDateTime { get; set; }
    public string SessionName { get; set; }
    public SectionInfoDTO[] Sections { get; set; }
}

public class SectionInfoDTO
{
    public string SectionLetters { get; set; }
}
