/*
 * Serves each request from a BCS client. HandleRequest opens its own eventqueue and validation
 * contexts, switches them to the request's club in multiclub mode, and dispatches on the command.
 * Each branch answers directly, validates and stores incoming data, or reads pending ForBCS items
 * from the event queue with the highest item id attached. Data-carrying commands whose handler
 * leaves the forward flag true are then written as a FromBCS row. Most queue handlers hold server
 * access from GetServerAccessAsync until a finally releases it, and the caller gets back the
 * response plus whether the connection should keep reading.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BellaLin.Bridge.Net5;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.BcsDTO;
using BellaLin.Quavovio.DataConnectorClasses.Entities;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Database;
using BellaLin.Quavovio3.Infrastructure.Enums;
using BellaLin.Quavovio3.Infrastructure.Extensions;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using BellaLin.Framework.Net5.Extensions;
using DataConnectorCommunicator = BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// Binds the generic base request pipeline to BCS commands, requests and responses. Every incoming
/// BCS command must have a case in HandleRequest. The default case turns an unknown command into an
/// error response and does not end the connection.
/// </summary>
public class BcsRequestHandler : RequestHandler<DataConnectorCommunicator.DataConnectorCommandsFromBCS,
    BcsRequest,
    BcsResponse>
{
    /// Logger of server events for this component, could be null, if not set.
    public static readonly ILoggingService BcsRequestHandlingLogger = LoggingProvider.GetLogger("BcsRequestHandlingLogger");

    /// <summary>
    /// Initializes a new instance of RequestHandler, to get a validation context and an eventqueue class.
    /// Note, that the logger class must be provided, if its output is needed.
    /// </summary>
    /// <param name="connectionMode">The connection mode of the data connector, Singleclub or Multiclub. In case 
    /// of SingleClub any <see cref="BcsRequest.ClubId"/> that may be sent is neglected. </param>
    public BcsRequestHandler(
        Func<IDataConnectorValidationContext> getValidationContext,
        Func<IDataConnectorEventqueueContext> getEventqueueContext,
        DataConnectorConnectionMode connectionMode, SemaphoreSlim? sharedAccessSemaphore = null)
        : base(getValidationContext, getEventqueueContext, DataConnectorLoggingSource.DataConnectorClasses, connectionMode, sharedAccessSemaphore)
    {
        // Named from the property name plus LoggingSource at Information level. Error logging and
        // the building of request and response log text both go through this instance.
        DataConnectorServerLogger = new BCSDataConnectorLogger(DataConnectorLogLevel.Information, $"{nameof(DataConnectorServerLogger)}{LoggingSource}");
    }

    /// <summary>
    /// Set once in the constructor. Errors from every handler below are logged through it.
    /// </summary>
    protected override DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS> DataConnectorServerLogger { get; set; }

    /// <summary>
    /// Handles a request from a BCS, which must be converted to a BCSRequest object. 
    /// </summary>
    /// <param name="bcsRequest">The request as a BCSRequest object.</param>
    /// <returns>A BCSResponse object with the response to the request.</returns>
    public override async Task<(BcsResponse, bool)> HandleRequest(BcsRequest bcsRequest)
    {
        // Both contexts come fresh from the factories for each request and are disposed when the
        // method returns, on every path. A failure while creating them happens outside the try
        // below, so it reaches the caller as an exception rather than as an error response.
        using var eventQueueContext = GetDataConnectorEventqueueContext();
        using var validationContext = GetDataConnectorValidationContext();

        // For a multi-club data connector, each ClubId points to its own database.
        // Use the correct one by connecting to it.
        if (ConnectionMode == DataConnectorConnectionMode.Multiclub)
        {
            // Both contexts must point at the same club before any handler runs, since handlers
            // read validation data and queue data in the same request. StoreToDatabase still
            // records bcsRequest.ClubId whatever the mode.
            eventQueueContext.ClubId = bcsRequest.ClubId;
            validationContext.ClubId = bcsRequest.ClubId;
        }

        // Only Disconnect sets this to false. The not-ready reply and the exception path both
        // return true, so the connection keeps being read after an error.
        bool continueReading = true;
        // Set only by the Accept commands, from the id the BCS sends. It is passed to LogRequest
        // so the request log shows which queue item was acknowledged.
        int? eventQueueItemId = null;

        // The command is also needed if deserializing the request fails below,
        // so it is declared here and filled in inside the try block.
        DataConnectorCommunicator.DataConnectorCommandsFromBCS currentCommand =
            DataConnectorCommunicator.DataConnectorCommandsFromBCS.None;

        // Any exception thrown inside, including JSON errors in the status cases and the
        // unknown-command throw, is turned into an Exception-type error response by the catch at
        // the end.
        try
        {
            // Copied before anything can throw, so the catch block can name the failing command in
            // its error response.
            currentCommand = bcsRequest.Command;

            // Until the data connector has finished starting up (see
            // DataConnectorStartupState), only the commands needed to
            // establish and end a connection are served.
            if (!DataConnectorStartupState.DbReady
                && currentCommand != DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping
                && currentCommand != DataConnectorCommunicator.DataConnectorCommandsFromBCS.Connect
                && currentCommand != DataConnectorCommunicator.DataConnectorCommandsFromBCS.Disconnect)
            {
                // The None data type keeps this reply out of the request and response logging
                // further down, which requires a data type other than None.
                var notReady = new BcsResponseCreator(bcsRequest.SessionGuid, currentCommand,
                    DataConnectorResponseData.None);
                return (notReady.CreateErrorResponse(ErrorType.ErrorFromQuavovioScoringSoftware,
                    "The data connector is still starting; please retry."), true);
            }

            // Assigned in every case of the switch, except the default case, which throws instead.
            BcsResponse response;
            // Defaults to true, so the status-style commands (Completed, Started, Stopped,
            // TableStatus, Error) keep their raw JSON stored as FromBCS rows. Each other case
            // either clears the flag or takes it from the handler it calls.
            bool forwardToScoringProgramQueue = true;

            // Every case below also uses bcsRequest.Command, which is the same value as
            // currentCommand.
            switch (bcsRequest.Command)
            {
                // Echoes the request's SerializedData back unchanged, is never stored, and is
                // excluded from logging further down.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping:
                {
                    // Each case builds its own creator so the response carries this request's
                    // session guid and command together with the data type that case declares.
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    forwardToScoringProgramQueue = false;
                    // Notify only writes a console line. It does not touch the database or the
                    // queue.
                    Notify(bcsRequest.Command, "");
                    response = responseCreator.CreateOkResponse(bcsRequest.SerializedData);
                    break;
                }

                // The BCS sends this command when it disconnects.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Disconnect:
                {
                    // Replies OK with empty data. Clearing continueReading is what tells the
                    // caller to stop reading from this connection.
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    Notify(bcsRequest.Command, "");
                    response = responseCreator.CreateOkResponse("");
                    forwardToScoringProgramQueue = false;
                    // This is the only place that returns false for continuing.
                    continueReading = false;
                    break;
                }

                // The status DTO is parsed only to show it on the console. The raw JSON is what
                // gets stored, because the forward flag stays true. Malformed JSON throws and ends
                // in the outer catch with an error response.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Completed:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    // The JSON text "null" deserializes to null without throwing, and Notify then
                    // receives null.
                    var status = JsonSerializer.Deserialize<BcsStatusDTO>(bcsRequest.SerializedData);
                    Notify(bcsRequest.Command, status);
                    response = responseCreator.CreateOkResponse("");
                    break;
                }

                // Handled the same way as Completed: the status is parsed, shown on the console,
                // answered with an empty OK and stored raw as a FromBCS row.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Started:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    var status = JsonSerializer.Deserialize<BcsStatusDTO>(bcsRequest.SerializedData);
                    Notify(bcsRequest.Command, status);
                    response = responseCreator.CreateOkResponse("");
                    break;
                }

                // Handled the same way as Completed. Only the command recorded on the stored row
                // differs.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Stopped:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    var status = JsonSerializer.Deserialize<BcsStatusDTO>(bcsRequest.SerializedData);
                    Notify(bcsRequest.Command, status);
                    response = responseCreator.CreateOkResponse("");
                    break;
                }

                // The table status is parsed as TableStatusDTO only for the console line. The raw
                // JSON is still stored afterwards because the flag stays true.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.TableStatus:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    var tableStatus = JsonSerializer.Deserialize<TableStatusDTO>(bcsRequest.SerializedData);
                    Notify(bcsRequest.Command, tableStatus);
                    response = responseCreator.CreateOkResponse("");
                    break;
                }

                // The returned tuple sets both the forward flag and the response.
                // HandleNewBoardResults therefore decides whether the raw results are also stored
                // as a FromBCS row.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutResults:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.ResultDTO);
                    (forwardToScoringProgramQueue, response) = await HandleNewBoardResults(responseCreator,
                        validationContext, bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // Unlike the other Put cases, the club id is passed on as well. currentCommand and
                // bcsRequest.Command hold the same value here.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutPlayerData:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, currentCommand, DataConnectorResponseData.PlayerDataDTO);
                    (forwardToScoringProgramQueue, response) = await HandleNewPlayerData(responseCreator, validationContext,
                        bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData, bcsRequest.ClubId);
                    break;
                }

                // The leading true is passed through unchanged. The returned flag decides whether
                // the participations are stored raw.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutParticipations:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.ParticipationDTO);
                    (forwardToScoringProgramQueue, response) = await HandleNewParticipations(true, responseCreator, validationContext,
                        bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // The result of HandleNewHandrecords sets both the response and whether the raw
                // handrecords are stored.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutHandrecords:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.HandrecordDTO);
                    (forwardToScoringProgramQueue, response) = await HandleNewHandrecords(responseCreator,
                        validationContext,
                        bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // TD call status updates follow the same pattern as the other Put cases, with
                // storage controlled by the returned flag.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutTdCalls:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.TdCallDTO);
                    (forwardToScoringProgramQueue, response) = await HandleNewTdCallStatusUpdates(responseCreator,
                        validationContext,
                        bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // Reported errors are handled like the status commands: parsed for the console,
                // answered with an empty OK, and stored raw.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.Error:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    var status = JsonSerializer.Deserialize<BcsStatusDTO>(bcsRequest.SerializedData);
                    Notify(bcsRequest.Command, status);
                    response = responseCreator.CreateOkResponse("");
                    break;
                }

                // Poll commands only read from the queue, so nothing is stored. The handler's own
                // success flag is discarded; only its response matters.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollInitData:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.InitDTO);

                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleInitDataRequest(responseCreator, eventQueueContext, validationContext,
                        bcsRequest);
                    break;
                }

                // Only the response from HandleContinueDataRequest is kept. Continue data is read,
                // never written here.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollContinueData:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.ContinueDto);

                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleContinueDataRequest(responseCreator, eventQueueContext, bcsRequest);
                    break;
                }

                // This handler and the next two build their own response creators, so no creator
                // is made in these cases.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollMovementUpdateData:
                {
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleUpdatedMovementDataRequest(eventQueueContext, validationContext, bcsRequest);
                    break;
                }

                // Section update data is read as a single queue item for the request's session.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollSectionUpdateData:
                {
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleUpdatedSectionDataRequest(eventQueueContext, bcsRequest);
                    break;
                }

                // Added-session data is fetched by the request's SessionGuid, which the handler
                // treats as an event guid.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollAddedSessionData:
                {
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleAddedSessionDataRequest(eventQueueContext, bcsRequest);
                    break;
                }

                // Both poll commands share one handler. The flag picks between all results and new
                // results only, as passed to GetNewResultsFromScoringProgram.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForNewResults:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForAllResults:
                    forwardToScoringProgramQueue = false;
                    // For example, PollQueueForNewResults gives false and PollQueueForAllResults
                    // gives true.
                    bool all = currentCommand == DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForAllResults;
                    (_, response) = await HandlePollResultsRequest(eventQueueContext, bcsRequest, all);
                    break;

                // As with results, the all flag is true only for PollAllTdCalls and picks which TD
                // calls the queue returns.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollAllTdCalls:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollNewTdCalls:
                    forwardToScoringProgramQueue = false;
                    bool allCalls = currentCommand == DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollAllTdCalls;
                    (_, response) = await HandleTdCallPollRequest(eventQueueContext, bcsRequest, allCalls);
                    break;

                // Uses the shared generic queue poll, which takes no server access.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForPlayerData:
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandlePollPlayerDataRequest(eventQueueContext, bcsRequest);
                    break;

                // Participations are polled through the same generic path as results, TD calls,
                // player data and handrecords.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForParticipations:
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandlePollParticipationsRequest(eventQueueContext, bcsRequest);
                    break;

                // Handrecords from the scoring program are collected through
                // HandleQueuePollRequest with HandrecordDTO rows.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForHandrecords:
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandlePollHandrecordsRequest(eventQueueContext, bcsRequest);
                    break;

                // The command picks the generic settings type. The handler checks the command
                // again to choose both the response data type and the queue method it calls.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio2UpdateData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio3UpdateData:
                    forwardToScoringProgramQueue = false;
                    (_, response) = bcsRequest.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio2UpdateData
                            ? (await HandlePollQuavovioSettingsRequest<Quavovio2SettingsDTO>(
                                eventQueueContext,
                                bcsRequest))
                            : (await HandlePollQuavovioSettingsRequest<Quavovio3SettingsDTO>(
                                eventQueueContext,
                                bcsRequest))
                        ;
                    break;

                // This handler returns only a response, not a tuple, so it is assigned directly.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForShutDownRequest:
                    forwardToScoringProgramQueue = false;
                    response = await HandlePollForShutdownRequest(eventQueueContext);
                    break;

                // All twelve Accept commands share one path. The payload must be a bare JSON
                // integer naming the last queue item the BCS received. For example, "42" gives
                // lastId 42.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptInitData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptContinueData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptMovementUpdateData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptSectionUpdateData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptAddedSessionData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptQuavovio2UpdateData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptQuavovio3UpdateData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptResults:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptPlayerData:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptParticipations:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptHandrecords:
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptTdCalls:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.None);
                    // Accept commands only acknowledge queue items. The acknowledgement itself is
                    // never stored as a FromBCS row.
                    forwardToScoringProgramQueue = false;
                    int lastId;
                    try
                    {
                        // Non-integer JSON such as "\"42\"" or "[42]" throws here and is caught
                        // just below.
                        lastId = JsonSerializer.Deserialize<int>(bcsRequest.SerializedData);
                        // Recorded before Accept runs, so the request log carries the id even if
                        // Accept later fails.
                        eventQueueItemId = lastId;
                    }
                    catch (Exception exception)
                    {
                        // Breaking out of the switch with an error response skips Accept entirely.
                        // The None data type keeps this reply out of the logs.
                        response = responseCreator.CreateErrorResponse(ErrorType.Exception, exception.Message);
                        break;
                    }

                    (_, response) = await Accept(responseCreator, eventQueueContext, bcsRequest.SessionGuid,
                        currentCommand,
                        lastId);
                    break;
                }

                // Movement lookups are read-only, so the raw request is not stored. Storage is
                // disabled before the handler runs.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.GetMovement:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.MovementDTO);
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleGetMovementRequest(responseCreator, validationContext,
                        bcsRequest.SessionGuid, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // Player lookups go to the validation context. Unlike GetMovement, no session guid
                // is passed to the handler.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.GetPlayer:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.PlayerDataDTO);
                    forwardToScoringProgramQueue = false;
                    (_, response) = await HandleGetPlayerRequest(responseCreator, validationContext,
                        bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // The flag returned by HandleManagementDto is true only when the management DTO
                // parsed, validated and was applied. Only then is the raw JSON stored as a FromBCS
                // row.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetStatus:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.BCSManagementResponseDTO);
                    (forwardToScoringProgramQueue, response) = await HandleSetStatus(responseCreator,
                        eventQueueContext, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // Follows the same management DTO path as SetStatus, but applies session cleanup
                // instead of status removal. Storage again depends on success.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetAllSessions:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.SessionInfoDTO);
                    (forwardToScoringProgramQueue, response) = await HandleSetAllSessions(responseCreator,
                        eventQueueContext, bcsRequest.Command, bcsRequest.SerializedData);
                    break;
                }

                // A round-trip check. The payload comes back wrapped in Received: '...' and
                // nothing is stored. The DataConnectorTest data type lets the reply be logged when
                // it is long enough.
                case DataConnectorCommunicator.DataConnectorCommandsFromBCS.TestData:
                {
                    var responseCreator =
                        new BcsResponseCreator(bcsRequest.SessionGuid, bcsRequest.Command, DataConnectorResponseData.DataConnectorTest);
                    forwardToScoringProgramQueue = false;
                    Notify(bcsRequest.Command, bcsRequest.SerializedData);
                    response = responseCreator.CreateOkResponse($"Received: '{bcsRequest.SerializedData}'");
                    break;
                }

                // Thrown inside the try, so the outer catch converts it into an error response and
                // the connection stays open.
                default:
                    throw new ArgumentOutOfRangeException($"Unknown command: {bcsRequest.Command}");
            }


            // Runs after the switch, so the stored row's id replaces any LastQueueItemId the
            // handler set on the response. Handlers that return false leave the response's id as
            // they set it.
            if (forwardToScoringProgramQueue)
                response.LastQueueItemId =
                    await StoreToDatabase(eventQueueContext, currentCommand, bcsRequest.SessionGuid,
                        bcsRequest.SerializedData, bcsRequest.ClubId);

            // PING is issued frequently, and requires no logging (similar OK_NoData)
            // Large requests / responses (> a few lines of Json) are not to be logged to files.
            if (!response.SerializedData.IsNullOrWhiteSpace()
                && response.DataType != DataConnectorResponseData.None
                && response.RequestCommand != DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping
                && response.SerializedData.Length > 4) // 4 = number of character of an JSON array '[]'
            {
                // Each of the two logging methods catches its own exceptions, so logging cannot
                // change the response returned below.
                LogRequest(bcsRequest, eventQueueItemId);
                LogResponse(response);
            }

            return (response, continueReading);
        }
        catch (Exception exception)
        {
            // Any failure in dispatch, deserialization or storage ends here. The error response
            // has an empty session guid and the command captured before the switch, and reading
            // continues.
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            var responseCreator =
                new BcsResponseCreator("", currentCommand, DataConnectorResponseData.Exception);
            var response = responseCreator.CreateErrorResponse(exception);
            return (response, true);
        }
    }

    /// <summary>
    /// Builds a log record from the request's command, its JSON reformatted by HumanReadableJson,
    /// and its session guid. The header is written to the shared logger, and the JSON follows only
    /// when CreateRequestLogContent returned any.
    /// </summary>
    protected override void LogRequest(BcsRequest request, int? eventQueueItemId, string remark = "")
    {
        try
        {
            var dataConnectorLogRecord = new DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord(
                DataConnectorLogLevel.Information,
                LoggingSource,
                request.Command,
                DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord.HumanReadableJson(request.SerializedData),
                "SessionGuid: '" + request.SessionGuid + "'");

            // The string result may be empty, if nothing has to be logged.
            var (header, json) = DataConnectorServerLogger.CreateRequestLogContent(dataConnectorLogRecord, eventQueueItemId);
            // The header is always written once the content has been created.
            BcsRequestHandlingLogger.Debug(header);
            if (!json.IsNullOrEmpty())
                BcsRequestHandlingLogger.Debug(json);
        }
        catch (Exception exception)
        {
            // Any exception while building or writing the log goes to ReportRequestLoggingFailure
            // instead of propagating into request handling.
            ReportRequestLoggingFailure(exception, nameof(LogRequest));
        }
    }

    /// <summary>
    /// Mirrors LogRequest for the response side. The content also depends on the response's data
    /// type and error type.
    /// </summary>
    protected override void LogResponse(BcsResponse response)
    {
        try
        {
            // Ids of zero or below are treated as no queue item. For example, 0 logs without an id
            // and 17 logs as 17.
            int? eventQueueItemId = response.LastQueueItemId <= 0 ? null : response.LastQueueItemId;
            var dataConnectorLogRecord = new DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord(
                DataConnectorLogLevel.Information,
                LoggingSource,
                response.RequestCommand,
                DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord.HumanReadableJson(response.SerializedData),
                "SessionGuid: '" + response.SessionGuid + "'");

            // The string result may be empty, if nothing has to be logged.
            var (header, json) = DataConnectorServerLogger.CreateResponseLogContent(dataConnectorLogRecord,
                response.DataType, response.ErrorType, eventQueueItemId);
            BcsRequestHandlingLogger.Debug(header);
            if (!json.IsNullOrEmpty())
                BcsRequestHandlingLogger.Debug(json);
        }
        catch (Exception exception)
        {
            // Swallowed in the same way as request logging failures, so a response is still
            // returned.
            ReportRequestLoggingFailure(exception, nameof(LogResponse));
        }
    }

    /// <summary>
    /// Maps each BCS Accept command to the scoring program command of the queue whose items are
    /// acknowledged, then passes that command with the session guid and last item id to the
    /// eventqueue context. The mapping is not one-to-one by name: AcceptTdCalls maps to
    /// PollAllTdCalls and AcceptPlayerData to SendPlayerChange.
    /// </summary>
    private async Task<(bool, BcsResponse)> Accept(BcsResponseCreator responseCreator,
        IDataConnectorEventqueueContext eventQueueContext, string guid,
        DataConnectorCommunicator.DataConnectorCommandsFromBCS bcsCommand, int lastQueueItemId)
    {
        ScoringProgramDataConnectorCommands scoringProgramCommand;
        // HandleRequest sends exactly the twelve commands listed here, so the default case only
        // fires if this method is called with some other command.
        switch (bcsCommand)
        {
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptInitData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.InitData;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptContinueData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.ContinueData;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptSectionUpdateData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollSectionUpdateData;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptMovementUpdateData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollMovementUpdateData;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptQuavovio2UpdateData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollQueueForQuavovio2Settings;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptQuavovio3UpdateData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollQueueForQuavovio3Settings;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptResults:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollQueueForResults;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptTdCalls:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollAllTdCalls;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptPlayerData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.SendPlayerChange;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptParticipations:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.SendParticipationChange;
                break;
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptHandrecords:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.SendHandrecord;
                break;
            // Note AcceptShutdown is not available to the BCS
            case DataConnectorCommunicator.DataConnectorCommandsFromBCS.AcceptAddedSessionData:
                scoringProgramCommand = ScoringProgramDataConnectorCommands.PollAddedSessions;
                break;
            default:
                // When reached through HandleRequest, this exception is caught by the outer catch
                // there and becomes an error response.
                throw new ArgumentOutOfRangeException(nameof(bcsCommand), bcsCommand,
                    "Only AcceptXXX commands are valid,");
        }
        
        try
        {
            // The queue update is awaited before the OK is built, so an OK reply means the
            // eventqueue context completed the call without throwing.
            await eventQueueContext.AcceptQueueDataFromScoringProgram(guid, scoringProgramCommand, lastQueueItemId);
            var response = responseCreator.CreateOkResponse($"{bcsCommand} executed.");
            return (true, response);
        }
        catch (Exception exception)
        {
            // Only the exception message is returned. The exception is not logged here.
            var response = responseCreator.CreateErrorResponse(ErrorType.Exception, exception.Message);
            return (false, response);
        }
    }

    /// <summary>
    /// Returns the newest queued init data for the BCS. When no server access is obtained, it
    /// returns a time-out response before the try, so ReleaseServerAccess runs only after access
    /// was actually acquired.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleInitDataRequest(BcsResponseCreator responseCreator,
        IDataConnectorEventqueueContext eventQueueContext, IDataConnectorValidationContext validationContext, BcsRequest request)
    {
        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleInitDataRequest)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse($"{nameof(HandleInitDataRequest)} timed out.");
            return (false, timeoutResponse);
        }
        try
        {
            // Reads every queued init item. Only the last item's data is sent, but the id sent is
            // the largest id in the list.
            var queue = await eventQueueContext.GetInitData();
            if (queue == null || !queue.Any())
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);                
            }
            // For example, with items of ids 3, 5 and 9 in that order, the data of item 9 is sent
            // with id 9. Out of order, the sent data and the id may come from different items.
            var serializedInitData = queue.Last().Data;
            // Deserialized only as a check. The JSON text "null" yields a no-data reply, and
            // malformed JSON throws into the catch below.
            var maybeInitDto = JsonSerializer.Deserialize<InitDTO>(serializedInitData);
            if (maybeInitDto is null)
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);
            }
            else
            {
                var response = responseCreator.CreateQueueDataResponse(queue.MaxOrDefault(data => data.Id), serializedInitData);
                return (true, response);
            }
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            // Unlike most other handlers, the reply carries the full error message from
            // CreateFullErrorMessage rather than just Message.
            var response = responseCreator.CreateErrorResponse(ErrorType.Exception, exception.CreateFullErrorMessage());
            return (false, response);
        }
        finally
        {
            // Runs on every return path inside the try, including the early no-data returns.
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Same flow as init data: the last item's data is sent with the largest id in the list, under
    /// server access. The payload is not parsed before it is sent.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleContinueDataRequest(BcsResponseCreator responseCreator,
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request)
    {
        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleContinueDataRequest)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse($"{nameof(HandleContinueDataRequest)} timed out.");
            return (false, timeoutResponse);
        }
        try
        {
            // A null or empty result gives a no-data reply, not an error.
            var queue = await eventQueueContext.GetContinueData();
            if (queue == null || !queue.Any())
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);
            }
            else
            {
                var response =
                    responseCreator.CreateQueueDataResponse(queue.MaxOrDefault(data => data.Id), queue.Last().Data);
                return (true, response);
            }
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            // Only the exception message is returned here, not the full message used for init
            // data.
            var response = responseCreator.CreateErrorResponse(ErrorType.Exception, exception.Message);
            return (false, response);
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Once the DTO is valid, removes the queued status items and reports success. The lambda
    /// ignores the DTO itself and returns null to mean no error.
    /// </summary>
    protected Task<(bool, BcsResponse)> HandleSetStatus(BcsResponseCreator responseCreator,
        IDataConnectorEventqueueContext eventQueueContext,
        DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string jsonData) =>

        HandleManagementDto(responseCreator, command, jsonData, nameof(HandleSetStatus), async _ =>
        {
            await eventQueueContext.RemoveStatusItems();
            return null;
        });

    // The JSON handling shared by SetStatus and SetAllSessions.
    private async Task<(bool, BcsResponse)> HandleManagementDto(BcsResponseCreator responseCreator,
        DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string jsonData,
        string callerName, Func<BCSManagementResponseDTO, Task<string?>> applyLocked)
    {
        // The access request is always made under this method's name. The caller's name appears
        // only in the time-out message.
        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleManagementDto)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse($"{callerName} timed out.");
            return (false, timeoutResponse);
        }

        try
        {
            try
            {
                var dto = JsonSerializer.Deserialize<BCSManagementResponseDTO>(jsonData);
                // Runs before the null check, so even JSON text "null" shows up on the console.
                Notify(command, dto);
                if (dto is null)
                {
                    var response = responseCreator.CreateNoDataResponse("No data");
                    // Returning false here means HandleRequest does not store the empty request.
                    return (false, response);
                }

                // Validate fills ValidationMessages. Any message rejects the whole DTO before any
                // change is applied.
                dto.Validate();
                if (dto.ValidationMessages.Any())
                {
                    // Messages are joined with ';'. For example, two messages "a" and "b" become
                    // "a;b".
                    var errorMessage = string.Join(';', dto.ValidationMessages!);
                    var response = responseCreator.CreateErrorResponse(
                        ErrorType.InvalidSerializedDataInQueuedRequestCommand,
                        errorMessage);
                    return (false, response);
                }

                // An exception thrown by the apply step lands in the inner catch, is logged and
                // becomes an Exception-type error response.
                string? errorFromApply = await applyLocked(dto);
                if (errorFromApply is not null)
                {
                    var response = responseCreator.CreateErrorResponse(
                        ErrorType.InvalidSerializedDataInQueuedRequestCommand, errorFromApply);
                    return (false, response);
                }
            }
            catch (Exception exception)
            {
                DataConnectorServerLogger.LogError(exception, LoggingSource);
                var response = responseCreator.CreateErrorResponse(ErrorType.Exception, exception.Message);
                return (false, response);
            }

            // Reached only when parsing, validation and the apply step all succeeded.
            return (true, responseCreator.CreateOkResponse("BCSManagementResponseDTO results processed."));
        }
        finally
        {
            // The outer finally releases access on every path, including the returns inside the
            // inner try and catch.
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Replaces the known session list and deletes movement and player validation data for events
    /// the BCS no longer lists. Events whose init data is still queued are kept.
    /// </summary>
    protected Task<(bool, BcsResponse)> HandleSetAllSessions(BcsResponseCreator responseCreator,
        IDataConnectorEventqueueContext eventQueueContext,
        DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string jsonData) =>

        HandleManagementDto(responseCreator, command, jsonData, nameof(HandleSetAllSessions), async dto =>
        {
            // A DTO without SessionInformation is rejected before anything is removed.
            if (dto.SessionInformation is null)
                return "SessionInformation is missing.";

            // Existing set-session records are removed before the deleted events are worked out.
            await eventQueueContext.RemoveAllSetSessionRecords();

            // Delete movement and player data for events that no longer exist,
            // keeping events whose init data is still queued.
            var sessionGuidsByEvent = await eventQueueContext.GetAllSessionGuidsFromMovementValidationData();
            // Item1 of each tuple is the event guid whose sessions are held in the movement
            // validation data.
            List<string> allEventGuids = sessionGuidsByEvent.Select(eventSessions => eventSessions.Item1).ToList();
            List<string> existingEventGuids = dto.SessionInformation.Select(si => si.EventGuid).ToList();
            var eventGuidsOfQueuedInitData =
                await GetEventGuidsOfQueuedInitData(eventQueueContext);
            // Except yields distinct values. For example, stored events A, B, A and C, with the
            // DTO listing A and init data queued for C, give the deleted list [B].
            List<string> deletedEventGuids = allEventGuids.Except(existingEventGuids).Except(eventGuidsOfQueuedInitData)
                .ToList();

            // Movement and player data are removed for the same list of deleted events, movement
            // first.
            await eventQueueContext.RemoveMovementDataForDeletedSessions(deletedEventGuids);
            await eventQueueContext.RemovePlayerDataForDeletedSessions(deletedEventGuids);

            return null;
        });

    /// <summary>
    /// Collects the event guid of every queued init item that parses to a non-null InitDTO with a
    /// non-empty guid. The list may contain duplicates, which does not affect its use with Except.
    /// </summary>
    private async Task<List<string>> GetEventGuidsOfQueuedInitData(IDataConnectorEventqueueContext eventQueueContext)
    {
        var eventGuids = new List<string>();
        var queue = await eventQueueContext.GetInitData();
        foreach (var item in queue)
        {
            InitDTO? dto;
            try
            {
                // Parsed one row at a time, so a single malformed row is logged and skipped
                // without aborting the scan.
                dto = JsonSerializer.Deserialize<InitDTO>(item.Data);
            }
            catch (Exception exception)
            {
                // Log the malformed row and continue scanning the rest of the queue.
                DataConnectorServerLogger.LogError(exception, LoggingSource);
                continue;
            }

            if (dto is not null)
            {
                // DtoHelper picks the event guid out of the init DTO. Null or empty results are
                // left out of the list.
                var eventGuid = DtoHelper.GetEventGuid(dto);
                if (!eventGuid.IsNullOrEmpty())
                    eventGuids.Add(eventGuid);
            }
        }

        return eventGuids;
    }

    /// <summary>
    /// Returns all queued movement update rows for the session as one JSON list. Before replying,
    /// it validates and stores each update's added players and queues its participations. Any
    /// validation or storage failure returns that failure at once; work already done for earlier
    /// updates is not undone.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleUpdatedMovementDataRequest(
        IDataConnectorEventqueueContext eventQueueContext, IDataConnectorValidationContext validationContext,
        BcsRequest request)
    {
        // Unlike most handlers, the creator is built with an empty session guid, and the time-out
        // reply below has an empty message.
        var responseCreator =
            new BcsResponseCreator("", request.Command, DataConnectorResponseData.MovementDTO);

        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleUpdatedMovementDataRequest)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse("");
            return (false, timeoutResponse);
        }
        
        try
        {
            var updateData = await eventQueueContext.GetMovementUpdateData(request.SessionGuid);
            if (updateData == null || !updateData.Any())
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);
            }
            else
            {
                // Every row is parsed up front. A single malformed row throws into the outer catch
                // and fails the whole poll, unlike HandleQueuePollRequest, which skips bad rows.
                var updatedSections = updateData.Select(data => JsonSerializer.Deserialize<SectionUpdateDTO>(data.Data))
                    .ToList();

                foreach (var sectionUpdateDTO in updatedSections)
                {
                    // A row holding JSON "null" is skipped here but still appears as null in the
                    // serialized reply.
                    if (sectionUpdateDTO is null)
                        continue;

                    if (sectionUpdateDTO.AddedPlayers is not null && sectionUpdateDTO.AddedPlayers.Any())
                    {
                        var validation = ValidatePlayerData(responseCreator, sectionUpdateDTO.AddedPlayers.ToList());
                        if (!validation.Item1)
                        {
                            return (false, validation.Item2);
                        }
                        try
                        {
                            // Added players are kept in the validation context, so later requests
                            // can be validated against them.
                            await StorePlayerDataForFutureValidation(validationContext,
                                sectionUpdateDTO.AddedPlayers!.ToList(),  request.ClubId);
                        }
                        catch (Exception exception)
                        {
                            var errorResponse = responseCreator.CreateErrorResponse(exception);
                            return (false, errorResponse);
                        }
                    }

                    // Participations must pass validation before they are queued toward the BCS.
                    if (sectionUpdateDTO.Participations is not null && sectionUpdateDTO.Participations.Any())
                    {
                        var validation = await ValidateParticipations(true, sectionUpdateDTO.Participations, responseCreator,
                            validationContext, nameof(HandleUpdatedMovementDataRequest));
                        if (!validation.Item1)
                        {
                            return (false, validation.Item2);
                        }
                        try
                        {
                            // The enum cast keeps the numeric value of SendParticipationChange, so
                            // the BCS command enum must use the same number for it.
                            var queueDataFromScoringProgram = new ForBCS
                            {
                                ClubId = request.ClubId,
                                Command = (DataConnectorCommunicator.DataConnectorCommandsToBCS)ScoringProgramDataConnectorCommands.SendParticipationChange,
                                SessionGuid = sectionUpdateDTO.SessionGuid,
                                Data = JsonSerializer.Serialize(sectionUpdateDTO.Participations),
                                TimeCreated = DateTime.Now,
                                TimeUpdated = DateTime.Now
                            };
                            // The row is written while server access is still held, before the
                            // reply is built.
                            await eventQueueContext.StoreRequest(queueDataFromScoringProgram);
                        }
                        catch (Exception e)
                        {
                            DataConnectorServerLogger.LogError(e, LoggingSource);
                            return (false, responseCreator.CreateErrorResponse(e));
                        }
                    }
                }
                // The reply carries the largest row id together with every parsed update,
                // including any nulls.
                var response =
                    responseCreator.CreateQueueDataResponse(updateData.MaxOrDefault(data => data.Id),
                        JsonSerializer.Serialize(updatedSections));
                return (true, response);
            }
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            var response = responseCreator.CreateErrorResponse(exception);
            return (false, response);
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Returns one pending added-session item, looked up by the request's SessionGuid used as an
    /// event guid. A null result gives a no-data reply.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleAddedSessionDataRequest(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request)
    {
        var command = request.Command;
        var eventGuid = request.SessionGuid;
        var responseCreator =
            new BcsResponseCreator("", command, DataConnectorResponseData.AddedSessionDTO);

        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleAddedSessionDataRequest)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse("");
            return (false, timeoutResponse);
        }
        try
        {
            var nextData = await eventQueueContext.GetNewSessionData(eventGuid);
            if (nextData == null)
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);
            }
            // The reply carries the single item's own id and its data unchanged.
            return (true, responseCreator.CreateQueueDataResponse(nextData.Id, nextData.Data));
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            var response = responseCreator.CreateErrorResponse(exception);
            return (false, response);
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Same single-item pattern as added sessions, but the creator keeps the request's session guid
    /// and the time-out reply names the method.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleUpdatedSectionDataRequest(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request)
    {
        var responseCreator =
            new BcsResponseCreator(request.SessionGuid, request.Command, DataConnectorResponseData.SectionUpdateDTO);

        if (!await GetServerAccessAsync(calledMethodName: nameof(HandleUpdatedSectionDataRequest)))
        {
            var timeoutResponse = responseCreator.CreateTimeOutResponse($"{nameof(HandleUpdatedSectionDataRequest)} timed out.");
            return (false, timeoutResponse);
        }
        
        try
        {
            // Only one item comes back, so its own id is sent rather than a maximum.
            var updateData = await eventQueueContext.GetSectionUpdateData(request.SessionGuid);
            if (updateData == null)
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (true, response);
            }
            else
            {
                var response =
                    responseCreator.CreateQueueDataResponse(updateData.Id, updateData.Data);
                return (true, response);
            }
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            var response = responseCreator.CreateErrorResponse(exception);
            return (false, response);
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Shared poll path. getNewData supplies ForBCS rows, each holding a JSON list of TDto, and the
    /// lists are concatenated into one reply. No server access is taken here.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandleQueuePollRequest<TDto>(BcsRequest request,
        DataConnectorResponseData responseData,
        Func<Task<List<ForBCS>>> getNewData)
    {
        var responseCreator = new BcsResponseCreator(request.SessionGuid, request.Command, responseData);
        try
        {
            Notify(request.Command, "");

            // An empty result still yields a data response containing an empty list, not a no-data
            // reply.
            var newData = await getNewData();

            // Collect the successfully deserialized payloads. A row whose JSON
            // is corrupt is logged in full and skipped, so that it cannot block
            // the rest of the queue.
            var collected = new List<TDto>();
            foreach (var item in newData)
            {
                try
                {
                    // A row holding "null" adds nothing. For example, rows 4 "[a,b]", 7 corrupt
                    // and 9 "[c]" give "[a,b,c]" with id 9.
                    collected.AddRange(JsonSerializer.Deserialize<List<TDto>>(item.Data) ?? new List<TDto>());
                }
                catch (Exception exception)
                {
                    DataConnectorServerLogger.LogError(
                        new InvalidOperationException(
                            $"Queue item {item.Id} ({item.Command}, session '{item.SessionGuid}') could not be " +
                            $"deserialized as {typeof(TDto).Name} and was SKIPPED, so that it cannot block the " +
                            $"rest of the queue. Its data is lost; the other items in this poll are unaffected.",
                            exception),
                        LoggingSource);
                }
            }

            // Skipped corrupt rows still count toward the maximum id, so the id sent can belong to
            // a row whose data was dropped.
            var response =
                responseCreator.CreateQueueDataResponse(newData.MaxOrDefault(data => data.Id),
                    JsonSerializer.Serialize(collected));
            return (true, response);
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            return (false, responseCreator.CreateErrorResponse(exception));
        }
    }


    /// <summary>
    /// The all flag decides whether GetNewResultsFromScoringProgram returns every result row or
    /// only new ones for the session.
    /// </summary>
    private Task<(bool, BcsResponse)> HandlePollResultsRequest(IDataConnectorEventqueueContext context,
        BcsRequest request, bool all)
        => HandleQueuePollRequest<ResultDTO>(
            request,
            DataConnectorResponseData.ResultDTO,
            () => context.GetNewResultsFromScoringProgram(request.SessionGuid, all));

    /// <summary>
    /// Same as result polling, but the queued rows are parsed as lists of TdCallDTO.
    /// </summary>
    private Task<(bool, BcsResponse)> HandleTdCallPollRequest(IDataConnectorEventqueueContext context,
        BcsRequest request, bool all)
        => HandleQueuePollRequest<TdCallDTO>(
            request,
            DataConnectorResponseData.TdCallDTO,
            () => context.GetNewTdCallsFromScoringProgram(request.SessionGuid, all));

    /// <summary>
    /// Player data has no all flag. Only the session guid selects the rows.
    /// </summary>
    private Task<(bool, BcsResponse)> HandlePollPlayerDataRequest(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request) =>

        HandleQueuePollRequest<PlayerDataDTO>(
            request,
            DataConnectorResponseData.PlayerDataDTO,
            () => eventQueueContext.GetNewPlayerDataFromScoringProgram(request.SessionGuid));

    /// <summary>
    /// Handrecord rows for the session are parsed as lists of HandrecordDTO.
    /// </summary>
    private Task<(bool, BcsResponse)> HandlePollHandrecordsRequest(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request) =>

        HandleQueuePollRequest<HandrecordDTO>(
            request,
            DataConnectorResponseData.HandrecordDTO,
            () => eventQueueContext.GetNewHandrecordsFromScoringProgram(request.SessionGuid));

    /// <summary>
    /// Returns one pending settings item for Quavovio 2 or 3. The request's command chooses both
    /// the response data type and the queue method. No server access is taken.
    /// </summary>
    private async Task<(bool, BcsResponse)> HandlePollQuavovioSettingsRequest<TQuavovioSettings>(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request)

        where TQuavovioSettings : QuavovioSettingsDTO
    {
        DataConnectorResponseData responseData =
            request.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio2UpdateData
                ? DataConnectorResponseData.Quavovio2Settings
                : DataConnectorResponseData.Quavovio3Settings;
        var responseCreator = new BcsResponseCreator(request.SessionGuid, request.Command, responseData);
         
        try
        { 
            Notify(request.Command, "");
            var quavovioSettings =
                request.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQuavovio2UpdateData
                    ? await eventQueueContext.GetNewQuavovio2SettingsFromScoringProgram(request.SessionGuid)
                    : await eventQueueContext.GetNewQuavovio3SettingsFromScoringProgram(request.SessionGuid);

            // Unlike the other poll handlers, an empty queue returns false. HandleRequest discards
            // that flag.
            if (quavovioSettings is null)
            {
                var response = responseCreator.CreateNoDataResponse("No data");
                return (false, response);
            }
            else
            {
                // The item's data is sent as stored, with its own id.
                var response = responseCreator.CreateQueueDataResponse(quavovioSettings.Id, quavovioSettings.Data);
                return (true, response);
            }
        }
        catch (Exception exception)
        {
            DataConnectorServerLogger.LogError(exception, LoggingSource);
            var response = responseCreator.CreateErrorResponse(exception);
            return (false, response);
        }
    }

    /// <summary>
    /// Signals a pending shutdown only by the response kind: no data when there is no management
    /// request, and a data response with an empty payload when there is one. The request's contents
    /// are never sent.
    /// </summary>
    private async Task<BcsResponse> HandlePollForShutdownRequest(IDataConnectorEventqueueContext eventQueueContext)
    {

        var responseCreator = new BcsResponseCreator("",DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForShutDownRequest, DataConnectorResponseData.ShutDown);
        try
            {
                Notify(DataConnectorCommunicator.DataConnectorCommandsFromBCS.PollQueueForShutDownRequest, "");
                // No session guid is involved; management requests are fetched without one.
                var managementRequest = await eventQueueContext.GetNewManagementRequestFromScoringProgram();

                return managementRequest is null ? 
                    responseCreator.CreateNoDataResponse("No data") : 
                    responseCreator.CreateDataResponse("");                 
            }
            catch (Exception exception)
            {
                DataConnectorServerLogger.LogError(exception, LoggingSource);

                // The error is logged first, then returned as an error response.
                return(responseCreator.CreateErrorResponse(exception));
        }
    }

    private Task<(bool, BcsResponse)> HandlePollParticipationsRequest(
        IDataConnectorEventqueueContext eventQueueContext, BcsRequest request) =>

        HandleQueuePollRequest<ParticipationDTO>(
            request,
        DataConnectorResponseData.ParticipationDTO,
            () =>eventQueueContext.GetNewParticipationsFromScoringProgram(request.SessionGuid));

    /// <summary>
    /// Writes the raw request as a FromBCS row. Created and updated times are set to the same
    /// instant. The row's Id is read after StoreRequest completes and becomes the response's
    /// LastQueueItemId.
    /// </summary>
    private async Task<int> StoreToDatabase(IDataConnectorEventqueueContext context,
        DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string sessionGuid, string serializedDTO,
        string clubId)
    {
        var timeNow = DateTime.Now;

        var queueDataFromBcs = new FromBCS
        {
            ClubId = clubId,
            Command = command,
            SessionGuid = sessionGuid,
            Data = serializedDTO,
            TimeCreated = timeNow,
            TimeUpdated = timeNow
        };
        await context.StoreRequest(queueDataFromBcs);

        // Returns whatever Id the entity holds once StoreRequest has finished.
        return queueDataFromBcs.Id;
    }

    /// <summary>
    /// Writes one console line labelled BCS. DescribeForConsole formats the command and parameter,
    /// and the parameter may be a DTO, a string or null.
    /// </summary>
    protected override void Notify<T>(DataConnectorCommunicator.DataConnectorCommandsFromBCS command, T parameter)
    {
        WriteToConsole(DescribeForConsole("BCS", command, parameter));
    }

    /// <summary>
    /// Forwards to the base overload with Red and White as the colour arguments, so all BCS console
    /// lines share one colour pair.
    /// </summary>
    public void WriteToConsole(string message)
    {
        WriteToConsole(message, ConsoleColor.Red, ConsoleColor.White);
    }
}
