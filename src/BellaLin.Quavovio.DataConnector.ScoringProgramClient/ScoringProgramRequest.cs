/*
 * Data shapes for a command sent to the data connector and its reply. The reply echoes the command
 * and adds its data type, error type, last queue item id and optional session and data.
 */
namespace BellaLin.Quavovio.DataConnector.ScoringProgramClient;

public class ScoringProgramRequest
{
    public string ClubId { get; set; }
    public string SessionGuid { get; set; }
    public ScoringProgramDataConnectorCommands Command { get; set; }
    public string SerializedData { get; set; }
}

public class ScoringProgramResponse
{
    public int LastQueueItemId { get; set; }
    public ScoringProgramDataConnectorCommands RequestCommand { get; set; }
    public DataConnectorResponseData DataType { get; set; }
    public ErrorType ErrorType { get; set; }
    public string? SessionGuid { get; set; }
    public string? SerializedData { get; set; }
}
