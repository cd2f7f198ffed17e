/*
 * Stored command addressed to BCS for a club, with a data payload; ClubId and Data start empty
 * rather than null.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;

namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public class ForBCS : EntityBase, IClubId
{
    public ForBCS()
    {
        ClubId = "";
        Data = "";
    }
    public string ClubId { get; set; }
    public DataConnectorCommunicator.DataConnectorCommandsToBCS Command { get; set; }
    public string Data { get; set; }
}
