/*
 * Stored command received from BCS for a club, with a data payload; ClubId and Data start empty
 * rather than null.
 */
using static BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;

namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public class FromBCS : EntityBase, IClubId
{
    public FromBCS()
    {
        ClubId = "";
        Data = "";
    }
    public string ClubId { get; set; }
    public DataConnectorCommandsFromBCS Command { get; set; }
    public string Data { get; set; }
}
