/*
 * Per-section settings with two subclasses that add no members. Validate requires a SessionGuid
 * and SectionLetters.
 */
using System.Text.Json.Serialization;

namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

public class QuavovioSettingsDTO
{
    public string SessionGuid { get; set; }
    public string SectionLetters { get; set; }

    [JsonIgnore]
    public List<string> ValidationMessages { get; } = [];

    public bool Validate()
    {
        ValidationMessages.Clear();
        // GetType().Name gives the runtime subclass, e.g. "Quavovio3SettingsDTO of section 'B'",
        // so messages tell the two kinds apart.
        var settings = $"{GetType().Name} of section '{SectionLetters}'";
        DtoValidation.RequireText(ValidationMessages, SessionGuid, $"{settings}: SessionGuid");
        DtoValidation.RequireText(ValidationMessages, SectionLetters, $"{settings}: SectionLetters");
        return ValidationMessages.Count == 0;
    }
}

public class Quavovio2SettingsDTO : QuavovioSettingsDTO
{
}

public class Quavovio3SettingsDTO : QuavovioSettingsDTO
{
}
