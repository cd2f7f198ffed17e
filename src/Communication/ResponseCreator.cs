/*
 * Builds the response objects returned to clients. Each creator is fixed to one session id, one
 * command and a default data type. Each Create method chooses the data type and error kind and
 * serializes its message into SerializedData. Subclasses only copy these fields into their own
 * response class, BcsResponse or ScoringProgramResponse. The servers call CreateErrorResponse for
 * failures in reading, parsing and handling requests.
 */
namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using System;
using System.Text.Json;

/// <summary>
/// Response sent to the BCS client; SerializedData holds JSON, either a serialized message string
/// or queue data passed through unchanged.
/// </summary>
public class BcsResponse
{
	/// <summary>
	/// Zero unless an OK response was given an item id or the response carries queue data.
	/// </summary>
	public int LastQueueItemId { get; set; }
	public DataConnectorCommunicator.DataConnectorCommandsFromBCS RequestCommand { get; set; }
	public DataConnectorResponseData DataType { get; set; }
	public ErrorType ErrorType { get; set; }
	public string? SessionGuid { get; set; }
	public string? SerializedData { get; set; }
}

/// <summary>
/// Message arguments are JSON-serialized, so "No data" is stored with its quotes as "\"No data\""
/// and a null message becomes the text null; only CreateQueueDataResponse passes its json through
/// as is.
/// </summary>
public abstract class ResponseCreator<TCommand, TResponse>
	where TCommand : Enum
	where TResponse : class, new()
{
	protected readonly string? _sessionGuid;
	protected readonly TCommand _command;
	protected readonly DataConnectorResponseData _dataType;

	public ResponseCreator(string? sessionGuid, TCommand command, DataConnectorResponseData dataType) =>
		(_sessionGuid, _command, _dataType) = (sessionGuid, command, dataType);

	public TResponse CreateOkResponse(string? message = "", int? eventQueueItemid = default) =>
		Create(DataConnectorResponseData.OK, ErrorType.None, JsonSerializer.Serialize(message), eventQueueItemid.GetValueOrDefault());

	public TResponse CreateDataResponse(string? message = "") =>
		Create(_dataType, ErrorType.None, JsonSerializer.Serialize(message), 0);

	public TResponse CreateNoDataResponse(string? message = "No data") =>
		Create(DataConnectorResponseData.NoData, ErrorType.None, JsonSerializer.Serialize(message), 0);

	public TResponse CreateErrorResponse(ErrorType errorType, string? errorMessage) =>
		Create(DataConnectorResponseData.Error, errorType,	JsonSerializer.Serialize(errorMessage), 0);

	public TResponse CreateErrorResponse(Exception ex) =>
		CreateErrorResponse(ErrorType.Crash, ex.Message);
	
	public TResponse CreateWarningResponse(ErrorType errorType, string? message) =>
		Create(DataConnectorResponseData.Warning, errorType, JsonSerializer.Serialize(message), 0);

	public TResponse CreateTimeOutResponse(string? message = "") =>
		Create(DataConnectorResponseData.Error, ErrorType.TimeOut, JsonSerializer.Serialize(message), 0);

	public TResponse CreateQueueDataResponse(int lastQueueItemid, string json, DataConnectorResponseData? datatype = default) =>
		Create(datatype ?? _dataType, ErrorType.None, json, lastQueueItemid);
	protected abstract TResponse Create(DataConnectorResponseData dataType, ErrorType errorType, string? serializedData, int lastQueueItemId);
}

/// <summary>
/// Maps the shared fields onto a BcsResponse.
/// </summary>
public class BcsResponseCreator : ResponseCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS, BcsResponse>
{
	public BcsResponseCreator(string? sessionGuid, DataConnectorCommunicator.DataConnectorCommandsFromBCS command, DataConnectorResponseData dataType)
		: base(sessionGuid, command, dataType)
	{
	}

	protected override BcsResponse Create(DataConnectorResponseData dataType, ErrorType errorType, string? serializedData, int lastQueueItemId)
	{
		BcsResponse response = new BcsResponse()
		{
			SessionGuid = _sessionGuid,
			RequestCommand = _command,
			DataType = dataType,
			ErrorType = errorType,
			SerializedData = serializedData,
			LastQueueItemId = lastQueueItemId
		};

		return response;
	}
}
public class ScoringProgramResponseCreator : ResponseCreator<ScoringProgramDataConnectorCommands, ScoringProgramResponse>
{
	/// <summary>
	/// The data type defaults to None, which CreateDataResponse and CreateQueueDataResponse then
	/// use unless a type is passed in.
	/// </summary>
	public ScoringProgramResponseCreator(string? sessionGuid, ScoringProgramDataConnectorCommands command, DataConnectorResponseData dataType = DataConnectorResponseData.None)
		: base(sessionGuid, command, dataType)
	{
	}

	/// <summary>
	/// Same field mapping as the BCS creator, onto a ScoringProgramResponse.
	/// </summary>
	protected override ScoringProgramResponse Create(DataConnectorResponseData dataType, ErrorType errorType, string? serializedData, int lastQueueItemId)
	{
		ScoringProgramResponse response = new ScoringProgramResponse
		{
			SessionGuid = _sessionGuid,
			RequestCommand = _command,
			DataType = dataType,
			ErrorType = errorType,
			SerializedData = serializedData,
			LastQueueItemId = lastQueueItemId
		};

		return response;
	}
}
