/*
 * A request for the data connector: the command, the session guid and a JSON payload; the record
 * below carries results the data connector refused, with the reason.
 */
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

public class BcsRequest
{
    public string ClubId { get; set; }
    public string LicenceKey { get; set; }
    public string SessionGuid { get; set; }
    public DataConnectorCommunicator.DataConnectorCommandsFromBCS Command { get; set; }
    public string SerializedData { get; set; }
}

/// <summary>
/// Results the data connector refused, with its reason.
/// </summary>
public record RefusedResultBatch(string SessionGuid, string Reason, List<ResultDTO> Results);
