/*
 * Stored movement payload for a club, event, scoring group and section letters.
 */
namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public class MovementData : EntityBase, IClubId
{
    private string _clubId;

    public MovementData()
    {
        _clubId = "";
    }
    public string ClubId
    {
        get
        {
            return _clubId;
        }
        set
        {
            // Null becomes an empty string, so ClubId is never null.
            _clubId = (value ?? "");
        }
    }

    public string EventGuid { get; set; }
    public int ScoringGroupId { get; set; }
    public string SectionLetters { get; set; }
    public string Data { get; set; }
}
