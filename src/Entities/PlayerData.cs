/*
 * Stored player record with organization, club, number, names and country code; all strings start
 * empty.
 */
namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public class PlayerData : EntityBase, IClubId
{
    private string _clubId;

    public PlayerData()
    {
        OrganizationId = "";
        _clubId = "";
        PlayerNumber = "";
        FirstName = "";
        LastName = "";
        CountryCode = "";
    }
    public string OrganizationId { get; set; }
    public string ClubId
    {
        get
        {
            return _clubId;
        }
        set
        {
            // A null club id is stored as an empty string, so WhereClubId compares against a
            // non-null value.
            _clubId = (value ?? "");
        }
    }

    public string PlayerNumber { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CountryCode { get; set; }
}
