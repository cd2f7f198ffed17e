/*
 * Takes each request from the scoring program, routes it by its command to a handler, and returns
 * a ScoringProgramResponse together with a flag. HandleRequest creates a validation context and an
 * event-queue context for each request and disposes both at the end. Until the database reports
 * ready, it refuses every command except Ping, DataConnection and Disconnect. After a handler
 * runs, HandleRequest may store the request data as a ForBCS row through ForwardToBcsQueue and log
 * the exchange. Handlers that touch the stores take the server access gate first and release it in
 * a finally block. Poll handlers merge queued JSON arrays into one list, while the Init, Continue,
 * section, scoring-group and session handlers validate DTOs, store movement and player data, and
 * may launch the scoring program through StartBCS.
 */
using System.Text.Json;
using BellaLin.Bridge.Net5.Movement;
using BellaLin.Bridge.Net5.Validation;
using BellaLin.Quavovio.DataConnectorClasses.Entities;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using BellaLin.Framework.Net5.Extensions;
using BellaLin.Framework.Net5.Interfaces;
using ProcessUtilities;
using static BellaLin.Quavovio.DataConnector.ScoringProgramClient.ScoringProgramDataConnectorCommands;
using static BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Framework.Net5.Logging;
using Microsoft.Win32;
using static BellaLin.Quavovio.DataConnector.ScoringProgramClient.DataConnectorLogLevel;
using ManagementRequest = BellaLin.Quavovio.DataConnectorClasses.SharedDTO.BCSManagementRequestDTO;
using ManagementResponse = BellaLin.Quavovio.DataConnectorClasses.SharedDTO.BCSManagementResponseDTO;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// Specializes the generic request handler for scoring-program commands. Instance state that this
/// class adds is the management-request counter and the log creator that the constructor assigns.
/// </summary>
public class ScoringProgramRequestHandler : RequestHandler<ScoringProgramDataConnectorCommands, ScoringProgramRequest, ScoringProgramResponse>
{
    /// <summary>
    /// Static logger shared by every instance. LogRequest and LogResponse write their debug lines
    /// here, while exceptions go to DataConnectorServerLogger instead.
    /// </summary>
    public static readonly ILoggingService ScoringProgramRequestHandlingLogger = LoggingProvider.GetLogger("ScoringProgramRequestHandlingLogger");

    /// <summary>
    /// Throttles logging of Management responses. A response is logged while this is 0, the counter
    /// then increments, and it drops back to 0 once it passes 10. Traced from 0, values 0 through
    /// 10 give eleven management responses per cycle, and only the first of them is logged.
    /// </summary>
    private int _managementRequestCounter;

    /// <summary>
    /// The two context factories go to the base, and HandleRequest invokes them once per request,
    /// so each request gets its own pair of contexts to dispose.
    /// </summary>
    public ScoringProgramRequestHandler(Func<IDataConnectorValidationContext> getValidationContext, Func<IDataConnectorEventqueueContext> getEventqueueContext,
        DataConnectorConnectionMode connectionMode, SemaphoreSlim? sharedAccessSemaphore = null)
        : base(getValidationContext, getEventqueueContext, DataConnectorLoggingSource.ScoringProgram, connectionMode, sharedAccessSemaphore)
    {
        // The logger is named by joining the text "DataConnectorServerLogger" with LoggingSource.
        // It uses the Debug level that the log records below also pass.
        DataConnectorServerLogger = new ScoringProgramDataConnectorLogCreator(Debug, $"{nameof(DataConnectorServerLogger)}{LoggingSource}");
    }

    /// <summary>
    /// Overridden so that the base and this class share one log creator typed to
    /// ScoringProgramDataConnectorCommands. The constructor sets it before any request can arrive.
    /// </summary>
    protected override DataConnectorLogCreator<ScoringProgramDataConnectorCommands> DataConnectorServerLogger { get; set; }

    /// <summary>
    /// The second tuple element is true for responses produced by the switch, including handler
    /// errors, and for the null and not-ready early returns. It is false for Disconnect and when an
    /// exception escapes a branch.
    /// </summary>
    public override async Task<(ScoringProgramResponse, bool)> HandleRequest(ScoringProgramRequest request)
    {
        // A null request is answered with an error that has an empty session guid and the command
        // None. This happens before any context is created, so nothing needs disposing.
        if (request == null)
        {
            return (new ScoringProgramResponseCreator("", ScoringProgramDataConnectorCommands.None, DataConnectorResponseData.Error)
                .CreateErrorResponse(ErrorType.InvalidArguments, "Empty request"), true);
        }
        // Created before the outer try, so the outer finally disposes it even if creating the
        // event-queue context throws.
        var validationContext = GetDataConnectorValidationContext();
        try
        {
            // The nested try/finally disposes this context first and the validation context last,
            // whichever path leaves the method.
            var eventQueueContext = GetDataConnectorEventqueueContext();
            try
            {
                if (ConnectionMode == DataConnectorConnectionMode.OnlineRemote)
                {
                    //In onlinemode every request carries the clubId that this data connectorinstance serves.
                    //This overrules the connect parameters determined for the socket/reader object.
                    validationContext.ClubId = request.ClubId;
                    eventQueueContext.ClubId = request.ClubId;
                }
                // Declared outside the inner try so the catch block can label its error response
                // with the command that was being handled.
                var currentCommand = ScoringProgramDataConnectorCommands.None;
                // Set only by the Missing...Queued branch, where it carries the id parsed from the
                // request, so LogRequest can show it. All other commands log null.
                int? eventQueueItemId = null;
                ScoringProgramResponse response;
                try
                {
                    // Each branch below either assigns this or returns. A branch that never
                    // assigns it leaves it true, which makes the request data get enqueued after
                    // the switch.
                    bool forwardToBcsQueue = true; 
                    currentCommand = request.Command;
                    // This creator has the data type None and serves the simple acknowledgement
                    // and not-implemented branches. Handlers that return typed data build their
                    // own creator with a specific DataConnectorResponseData.
                    var commandResponseCreator = new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.None);
                    // Readiness gate. While DbReady is false, only the connection-level commands
                    // get through. Everything else returns NotReady with the flag true, without
                    // being forwarded or logged, so the client is expected to resend.
                    if (!DataConnectorStartupState.DbReady &&
                        currentCommand is not (Ping or DataConnection or Disconnect))
                    {
                        return (commandResponseCreator.CreateErrorResponse(
                            ErrorType.NotReady,
                            "The data connector is still starting; please retry."), true);
                    }
                    switch (currentCommand)
                    {
                        // Acknowledges the connection with OK. Nothing is stored or forwarded.
                        case DataConnection:
                        {
                            Notify(request.Command, "");
                            forwardToBcsQueue = false;
                            response = commandResponseCreator.CreateOkResponse("OK");
                        }
                            break;
                        // Ping echoes back the message it received. Responses to Ping are also
                        // excluded from request/response logging after the switch.
                        case Ping:
                        {
                            forwardToBcsQueue = false;
                            Notify(request.Command, "");
                            string serverMessage;
                            try
                            {
                                // SerializedData must be a JSON string literal. For example, the
                                // payload "\"hello\"" echoes hello, while a JSON null echoes an
                                // empty string.
                                serverMessage =
                                    JsonSerializer.Deserialize<string>(request.SerializedData) ?? "";
                            }
                            catch (Exception e)
                            {
                                DataConnectorServerLogger.LogError(e, LoggingSource);
                                response = commandResponseCreator.CreateErrorResponse(ErrorType.ExecutionFailure,
                                    "The ping data could not be read: " + e.Message);
                                // This break leaves the switch with the error response already
                                // set. Control continues at the forward check, where
                                // forwardToBcsQueue is already false.
                                break;
                            }
                            response = commandResponseCreator.CreateOkResponse(serverMessage);
                        }
                            break;
                        // Answers with a not-implemented error and forwards nothing.
                        case CheckScoringProgramVersion:
                        {
                            Notify(request.Command, "");
                            forwardToBcsQueue = false;
                            response = commandResponseCreator.CreateErrorResponse(ErrorType.UnexpectedError, "Not implemented.");
                        }
                            break;
                        // Disconnect is acknowledged but marked with false. It returns straight
                        // away, skipping the forward and logging steps; the finally blocks still
                        // dispose both contexts.
                        case Disconnect:
                        {
                            Notify(request.Command, "");
                            response = commandResponseCreator.CreateOkResponse("OK");
                            forwardToBcsQueue = false; //Forward in a special way (via the current connection) before breaking out.
                            return (response, false);
                        }
                        // The handler's third value, the init command bits, is discarded here. Its
                        // forward flag is true only when every validation and store step
                        // succeeded, and the handler empties request.SessionGuid, so the enqueued
                        // row carries no session.
                        case Init:
                        {
                            (response, forwardToBcsQueue, _) =
                                await HandleNewEventInitialization(eventQueueContext,
                                    validationContext,
                                    request);
                        }
                            break;
                        // Same tuple shape as Init. The handler also empties request.SessionGuid
                        // before the forward step below reads it.
                        case Continue:
                        {
                            (response, forwardToBcsQueue, _) =
                                await HandleContinuation(eventQueueContext, request);
                        }
                            break;
                        // Uses only the validation context. On success the handler returns true,
                        // so the raw scoring-group list is enqueued below under the request's
                        // session guid.
                        case UpdateScoringGroups:
                        {
                            (response, forwardToBcsQueue) =
                                await HandleScoringGroupsUpdate(validationContext,request);
                        }
                            break;
                        // HandleSectionUpdate already calls ForwardToBcsQueue itself, on both its
                        // delete path and its update path. Its flag is overwritten to false below,
                        // so the generic forward step does not store a second row.
                        case UpdateSection:
                        {
                            (response, forwardToBcsQueue) = await HandleSectionUpdate(eventQueueContext,
                                validationContext, request);
                            forwardToBcsQueue = false; //This now happens explicitly from the HMI when a user enters a new movement
                                //This utility function sends the updated movement each time the Quavovios check for (again).
                                //For this, the code might check if the update has been processed; but this would be superfluous
                                //(the pair data is consumed when the ready report arrives and will be reset  then; further ready
                                //reports are ignored when none is expected) and also incorrect, as the 'updated section' message is sent
                                //associated with a pair number; the section is updated for that pair only but for that session only!
                                //So the operator must ensure taht the first update has completed its trip full through the LAN:
                                //  - dispatched and added to the datbaase in BCS
                                //  - read by BM 
                                //  - and the ready report may arrive in the database.
                        }
                            break;
                        // HandleAddSession enqueues the serialized AddSessionDTO itself, under the
                        // request's SessionGuid, which it treats as the event guid.
                        case AddSession:
                        {
                            (response, forwardToBcsQueue) = await HandleAddSession(validationContext, eventQueueContext, request);
                            forwardToBcsQueue = false; //we do not pass on the message nor the added session, as the Quavovio server would then first stop the session in BCS, and the added sesson would be for a stopped session.
                        }
                            break;
                        // Answers with a not-implemented error, but still passes the payload to
                        // Notify for console display.
                        case ChangeEvent:
                        {
                            forwardToBcsQueue = false; 
                            response = commandResponseCreator.CreateErrorResponse(ErrorType.UnexpectedError, "Not implemented.");
                            Notify(request.Command, request.SerializedData);
                        }
                            break;
                        // Both settings commands share one handler and differ only in the DTO type
                        // and the response data type. GetQuavovioSettings uses
                        // Quavovio2SettingsDTO with OptionData, and GetCurrentQuavovioSettings
                        // uses Quavovio3SettingsDTO with BmproOptionData.
                        case GetQuavovioSettings:
                        case GetCurrentQuavovioSettings:
                        {
                            (forwardToBcsQueue, response) = currentCommand == GetQuavovioSettings
                                ? await HandleQuavovioSettingsUpdateAsync<Quavovio2SettingsDTO>(
                                    new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.OptionData),
                                    eventQueueContext, validationContext, request.SessionGuid, currentCommand, request.SerializedData)
                                : await HandleQuavovioSettingsUpdateAsync<Quavovio3SettingsDTO>(
                                    new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.BmproOptionData),
                                    eventQueueContext, validationContext, request.SessionGuid, currentCommand, request.SerializedData);
                        }
                            break;
                        // These data handlers return (forward flag, response), the reverse of the
                        // Init, Continue and section handlers' (response, flag) order. Check the
                        // order when editing a deconstruction.
                        case BoardDataComplete:
                        {
                            (forwardToBcsQueue, response) = await HandleNewBoardResults(
                                new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.BoardResult),
                                validationContext, request.SessionGuid, currentCommand, request.SerializedData);
                        }
                            break;
                        case TdCallDataComplete:
                        {
                            (forwardToBcsQueue, response) = await HandleNewTdCallStatusUpdates(new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.TDCallResult),
                                validationContext, request.SessionGuid, currentCommand, request.SerializedData);
                        }
                            break;
                        // Unlike the other data handlers, this one also receives the request's
                        // ClubId, and it gets request.Command rather than currentCommand (they
                        // hold the same value here).
                        case PlayerDataComplete:
                        {
                            (forwardToBcsQueue, response) = await HandleNewPlayerData(new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.PlayerData),
                                validationContext, request.SessionGuid, request.Command, request.SerializedData, request.ClubId);
                        }
                            break;
                        // Player number and name are not accepted together for participations on
                        // this path.
                        case ParticipationsComplete:
                        {
                            (forwardToBcsQueue, response) = await HandleNewParticipations(allowBothPlayerNumberAndName: false,
                                new ScoringProgramResponseCreator(request.SessionGuid, currentCommand,
                                    DataConnectorResponseData.PairData),
                                validationContext, request.SessionGuid, request.Command, request.SerializedData);
                        }
                            break;
                        case HandrecordComplete:
                        {
                            (forwardToBcsQueue, response) = await HandleNewHandrecords(
                                new ScoringProgramResponseCreator(request.SessionGuid, currentCommand,
                                    DataConnectorResponseData.Handrecord),
                                validationContext, request.SessionGuid, currentCommand, request.SerializedData);
                        }
                            break;
                        // The break sits inside the block here. This has the same effect as the
                        // break after the block in the neighbouring cases.
                        case UpdateBoardResults:
                        {
                            forwardToBcsQueue = false;
                            response = commandResponseCreator.CreateErrorResponse(ErrorType.UnexpectedError, "Not implemented.");
                            Notify(request.Command, request.SerializedData);
                            break;
                        }
                        case DeleteBoardResults:
                        {
                            forwardToBcsQueue = false;
                            response = commandResponseCreator.CreateErrorResponse(ErrorType.UnexpectedError, "Not implemented.");
                            Notify(request.Command, request.SerializedData);
                        }
                            break;
                        case UpdateHandrecords:
                        {
                            forwardToBcsQueue = false;
                            response = commandResponseCreator.CreateErrorResponse(ErrorType.UnexpectedError, "Not implemented.");
                            Notify(request.Command, request.SerializedData);
                        }
                            break;
                        // Each poll pair shares one handler. The "All" variant sets the all flag,
                        // which is passed to the context query. Poll responses are never
                        // forwarded.
                        case PollForBoardResults:
                        case PollForAllBoardResults:
                        {
                            forwardToBcsQueue = false; 
                            response = await HandlePollForResultsRequest(eventQueueContext, request,
                                currentCommand == PollForAllBoardResults);
                        }
                            break;
                        case PollForTdCallStatusUpdates:
                        case PollForAllTdCallStatusUpdates:
                        {
                            forwardToBcsQueue = false; 
                            // Only the response element is used. The handler's success flag is
                            // dropped.
                            response = (await HandleTdCallPollRequest(eventQueueContext, request,
                                currentCommand == PollForAllTdCallStatusUpdates)).response;
                        }
                            break;
                        // Unlike the other poll pairs, this creator is built here and handed to
                        // the handler.
                        case PollForPlayerData:
                        case PollForAllPlayerData:
                        {
                            forwardToBcsQueue = false; 
                            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, currentCommand,
                                DataConnectorResponseData.PlayerData);
                            (_, response) = await HandlePollForPlayerDataRequest(
                                eventQueueContext,
                                responseCreator,
                                request,
                                currentCommand == PollForAllPlayerData);
                        }
                            break;
                        // Same pattern as the result poll: queued JSON arrays are merged into one
                        // list with the highest row id.
                        case PollForParticipations:
                        case PollForAllParticipations:
                        {
                            forwardToBcsQueue = false; 
                            response = await HandlePollForParticipationsRequest(
                                eventQueueContext,
                                request,
                                currentCommand == PollForAllParticipations);
                        }
                            break;
                        // Same merge pattern, for hand records.
                        case PollForHandrecords:
                        case PollForAllHandrecords:
                        {
                            forwardToBcsQueue = false; 
                            response = await HandlePollForHandrecordsRequest(
                                eventQueueContext,
                                request,
                                currentCommand == PollForAllHandrecords);
                        }
                            break;
                        case MissingResultsQueued:
                        case MissingTdCallsQueued:
                        case MissingPlayerDataQueued:
                        case MissingParticipationsQueued:
                        case MissingHandrecordsQueued:
                            //When Forwarded BCS sends back the queue items as sent to it on input queue pls StoreResponse (that just cleared the queue in this database), as the receiver did get the send request and did cleare its queue, so the backup is unnecessary
                        {
                            forwardToBcsQueue = false;
                            int eventTableId;
                            try
                            {
                                // The payload is a bare JSON integer, for example "57", which
                                // becomes the upToId passed to AcceptQueueData. A non-integer
                                // payload throws and is handled by the catch below.
                                eventTableId =
                                    JsonSerializer.Deserialize<int>(request.SerializedData);
                                eventQueueItemId = eventTableId; //Pls do not remove: this is required for correct logging of the handling of this request
                            }
                            catch (Exception e)
                            {
                                DataConnectorServerLogger.LogError(e, LoggingSource);
                                // On a parse failure the message is the JSON form of the enum
                                // value. System.Text.Json writes enums as numbers by default, so
                                // the message is a number rather than a name.
                                response = commandResponseCreator.CreateErrorResponse(ErrorType
                                    .ExecutionFailure, JsonSerializer.Serialize(ErrorType.ExecutionFailure));
                                break;
                            }

                            // Maps each acknowledgement to the matching Put command from BCS. Only
                            // the five labels above reach this switch, so each of them gets a
                            // specific command.
                            var command = currentCommand switch
                            {
                                MissingResultsQueued => DataConnectorCommandsFromBCS.PutResults,
                                MissingTdCallsQueued => DataConnectorCommandsFromBCS.PutTdCalls,
                                MissingPlayerDataQueued => DataConnectorCommandsFromBCS.PutPlayerData,                  
                                MissingParticipationsQueued => DataConnectorCommandsFromBCS.PutParticipations,
                                MissingHandrecordsQueued => DataConnectorCommandsFromBCS.PutHandrecords,
                                _ => DataConnectorCommandsFromBCS.None
                            };
                            // Takes the server gate itself and reports success, timeout or failure
                            // as an ErrorType with a message, which becomes an OK or an error
                            // response.
                            var acceptDataTuple =
                                await AcceptQueueData(eventQueueContext, request.SessionGuid, command, eventTableId);
                            response = acceptDataTuple.etype == ErrorType.Success
                                ? commandResponseCreator.CreateOkResponse(acceptDataTuple.message)
                                : commandResponseCreator.CreateErrorResponse(acceptDataTuple.etype,
                                    acceptDataTuple.message);
                        }
                            break;
                        // Only the response element of the handler's tuple is used. Movement data
                        // is read, not forwarded.
                        case GetMovement:
                        {
                            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, currentCommand,DataConnectorResponseData.MovementData);
                            forwardToBcsQueue = false;
                            (_, response) = await HandleGetMovementRequest(responseCreator, validationContext,
                                request.SessionGuid, request.Command, request.SerializedData);
   
                        }
                            break;
                        // Session information is returned with the SessionInfo data type and is
                        // not forwarded.
                        case GetSessions:
                        {
                            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, currentCommand,DataConnectorResponseData.SessionInfo);
                            forwardToBcsQueue = false;
                            (_, response) = await HandleGetSessionRequest(
                                responseCreator,
                                validationContext,
                                request.SessionGuid,
                                request.Command);
                        }
                            break;
                        // The handler's flag is true only for management command 1, so only that
                        // request is enqueued below.
                        case Management:
                        {
                            (response, forwardToBcsQueue) = await HandleManagementRequest(eventQueueContext, request);
                        }
                            break;
                        // Runs without GetServerAccessAsync, unlike the handler methods.
                        case ResetDb:
                        {
                            // The validation store is cleared first. The event queue is cleared
                            // only if that succeeded, so a false result can mean either store
                            // failed.
                            bool dbReset = await validationContext.ClearData();
                            if (dbReset)
                            {
                                dbReset = await eventQueueContext.ClearData();
                            }

                            // Built directly instead of through a response creator. Success uses
                            // the Info data type, and any failure uses Error with
                            // ExecutionFailure.
                            response = new ScoringProgramResponse
                            {
                                RequestCommand = request.Command,
                                DataType = dbReset
                                    ? DataConnectorResponseData.Info
                                    : DataConnectorResponseData.Error,
                                ErrorType = dbReset ? ErrorType.Success : ErrorType.ExecutionFailure
                            };
                            forwardToBcsQueue = false;
                        }
                            break;
                        case NotifyLogEvent:
                        {
                            //The request identifies the running log level subscription (see LogLevelSubscriptionCommands in the DataConnectorClient library)
                            //This Data Connector does not write a log. Hence this merely merely sends an OK reply.
                            Notify(request.Command, request.SerializedData);
                            // The received text is echoed inside the OK message. This branch never
                            // assigns forwardToBcsQueue, so it stays true and the payload is also
                            // enqueued below.
                            response = commandResponseCreator.CreateOkResponse("Received: '" + request.SerializedData + "'");
                            break;
                        }
                        default:
                            // The exception is caught by the catch below, which logs it and
                            // returns an ExecutionFailure response with the flag false.
                            throw new ArgumentOutOfRangeException($"Unknown command: {request}");
                    }
                    // Stores the raw request payload as a ForBCS row. The new row id is written to
                    // LastQueueItemId, which LogResponse shows when it is positive.
                    if (forwardToBcsQueue)
                    {
                        response.LastQueueItemId = await ForwardToBcsQueue(
                            eventQueueContext,
                            currentCommand,
                            request.SessionGuid,
                            request.SerializedData,
                            request.ClubId
                        );
                    }
                    // A response is logged only if it has a payload of more than four characters
                    // and a data type other than None, and it is not a Ping. A payload of four
                    // characters or fewer is skipped.
                    if (!response.SerializedData.IsNullOrWhiteSpace()
                        && response.DataType != DataConnectorResponseData.None &&
                        response.RequestCommand != Ping &&
                        response.SerializedData.Length > 4)
                    {
                        // Management requests are logged far less often; see the counter field for
                        // the cycle length.
                        bool isManagementRequest = response.RequestCommand == Management;
                        
                        // Non-management responses are always logged once they pass the filter. A
                        // management response is logged only when the counter is at 0, and the
                        // remark marks it.
                        if (!isManagementRequest || _managementRequestCounter == 0)
                        {
                            string remarkForEachTenthManagementrequest =
                                isManagementRequest ? "10th management request" : "";
                            // Notify the current subscribers (if any) that a request has been successfully handled.
                            LogRequest(request, eventQueueItemId, remarkForEachTenthManagementrequest);
                            LogResponse(response);
                        }
                        // The counter advances only for management responses that passed the
                        // payload filter. Filtered-out ones do not count towards the cycle.
                        if (isManagementRequest)
                        {
                            _managementRequestCounter++;
                            if (_managementRequestCounter > 10)
                            {
                                _managementRequestCounter = 0;
                            }
                        }
                    }
                    // The flag true tells the caller the request was handled normally, even when
                    // the response itself is an error.
                    return (response, true);
                }
                catch (Exception e)
                {
                    // This point is reached only when something escapes a branch, such as an
                    // unknown command or a failure inside ForwardToBcsQueue. The response is
                    // neither forwarded nor logged through LogRequest.
                    DataConnectorServerLogger.LogError(e, LoggingSource);
                    response = new ScoringProgramResponseCreator(request.SessionGuid, currentCommand, DataConnectorResponseData.Error)
                        .CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
                    return (response, false);
                }
            }
            finally
            {
                // Runs on every exit from the inner block, including the early NotReady and
                // Disconnect returns.
                eventQueueContext?.Dispose();
            }
        }
        finally
        {
            // Disposed last, after the event-queue context.
            validationContext?.Dispose();
        }
    }
#region Fetch Responses

    /// <summary>
    /// Shared shape of the poll handlers: take the server gate, read the rows not yet accepted (or
    /// all rows), merge their JSON arrays, and answer with the merged list and the highest row id.
    /// </summary>
    private async Task<ScoringProgramResponse> HandlePollForResultsRequest(IDataConnectorEventqueueContext context,
        ScoringProgramRequest request, bool all)
    {
        var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, request.Command,
            DataConnectorResponseData.BoardResult);
        // The gate is taken before the try, so a timeout returns without calling
        // ReleaseServerAccess. Only a successful acquire is released by the finally.
        if (!await GetServerAccessAsync(null, nameof(HandlePollForResultsRequest)))
        {
            return responseCreator.CreateTimeOutResponse("Could not get access to the Data Connector server.");
        }
        try
        {
            Notify(request.Command, "");
            // With all set to true, the context is asked for every row of the session instead of
            // only new ones; the result shape is the same.
            var resultRows = await context.GetNewResultsFromBcs(request.SessionGuid, all);
            //The data attribute has a json array with resultdto's; combine these into one list 
            var resultCollection = new List<ResultDTO>();
                // Each row's Data holds a JSON array of ResultDTO. For example, row 7 with two
                // results and row 9 with three give a list of five.
                foreach (var resultRow in resultRows)
                {
                    List<ResultDTO> resultDto =
                        JsonSerializer.Deserialize<List<ResultDTO>>(resultRow.Data) ??
                        new List<ResultDTO>();
                    resultCollection.AddRange(resultDto);
                }
                // One malformed row throws, and the whole poll becomes an ExecutionFailure with no
                // partial list returned.
                string serializedResultData = JsonSerializer.Serialize(resultCollection);

                //Provide the QueueDataResponse: just pass the serialized list on the response
                int upToId = resultRows.MaxOrDefault(data => data.Id);
                // upToId is the largest row id, 9 in the example above, or whatever MaxOrDefault
                // yields when there are no rows.
                return responseCreator.CreateQueueDataResponse(upToId, serializedResultData);
            }
            catch (Exception e)
            {
                return responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }        

        /// <summary>
        /// Same merge pattern for TD calls. It also returns true on success and false on timeout or
        /// failure, but HandleRequest uses only the response.
        /// </summary>
        private async Task<(bool forwardToBcsQueue, ScoringProgramResponse response)> HandleTdCallPollRequest(IDataConnectorEventqueueContext context,
            ScoringProgramRequest request, bool all)
        {
            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, request.Command,
                DataConnectorResponseData.TDCallResult);
            if (!await GetServerAccessAsync(null, nameof(HandleTdCallPollRequest)))
            {
                return (false,responseCreator.CreateTimeOutResponse("Could not get access to the Data Connector server."));
            }
            try
            {
                Notify(request.Command, "");
                // Each row's Data is a JSON array of TdCallDTO. A row whose Data is JSON null adds
                // nothing to the list.
                var tdCallsRows = await context.GetNewTdCallsFromBcs(request.SessionGuid, all);
                //The data attribute has a json array with TDcallDTO's; combine these into one list 
                var tdCallCollection = new List<TdCallDTO>();
                foreach (var tdCallRow in tdCallsRows)
                {
                    List<TdCallDTO> tdCallDto =
                        JsonSerializer.Deserialize<List<TdCallDTO>>(tdCallRow.Data) ??
                        new List<TdCallDTO>();
                    tdCallCollection.AddRange(tdCallDto);
                }
                string serializedData = JsonSerializer.Serialize(tdCallCollection);

                //Provide the QueueDataResponse: just pass the serialized list on the response
                int upToId = tdCallsRows.MaxOrDefault(data => data.Id);
                // The row ids range over the rows that were read, so upToId covers every TD call
                // included in this response.
                return (true,responseCreator.CreateQueueDataResponse(upToId, serializedData));
            }
            catch (Exception e)
            {
                return (false,responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message));
            }
            finally
            {
                ReleaseServerAccess();
            }
        }
        

        /// <summary>
        /// The creator comes from the caller, so the data type (PlayerData) is fixed in
        /// HandleRequest. The returned bool is true only on a successful read.
        /// </summary>
        private async Task<(bool acceptData ,ScoringProgramResponse response)> HandlePollForPlayerDataRequest(IDataConnectorEventqueueContext context,
            ScoringProgramResponseCreator responseCreator, ScoringProgramRequest request, bool all)
        {
            if (!await GetServerAccessAsync(null, nameof(HandlePollForPlayerDataRequest)))
            {
                return (false,responseCreator.CreateTimeOutResponse("Could not get access to the Data Connector server."));
            }

            try
            {

                Notify(request.Command, "");
                // With all set to false, only rows not yet accepted are returned; the merged list
                // follows the order of the rows.
                var playerDataRows = await context
                    .GetNewPlayerDataFromBcs(request.SessionGuid, all); 
                //The data attribute has a json array with playerdatadto's; combine these into one list 
                var playerDataCollection = new List<PlayerDataDTO>();
                foreach (var playerDataRow in playerDataRows)
                {
                    List<PlayerDataDTO> playerDataDto =
                        JsonSerializer.Deserialize<List<PlayerDataDTO>>(playerDataRow.Data) ??
                        new List<PlayerDataDTO>();
                    playerDataCollection.AddRange(playerDataDto);
                }
                string serializedPlayerData = JsonSerializer.Serialize(playerDataCollection);
                
                //Provide the QueueDataResponse: just pass the serialized list on the response
                int upToId = playerDataRows.MaxOrDefault(data => data.Id);
                return (true,responseCreator.CreateQueueDataResponse(upToId, serializedPlayerData));
            }
            catch (Exception e)
            {
                return (false,responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message));
            }
            finally
            {
                ReleaseServerAccess();
            }
        }
        /// <summary>
        /// Participation poll, with the PairData response type. A timeout returns before the try,
        /// so the gate is released only after a successful acquire.
        /// </summary>
        private async Task<ScoringProgramResponse> HandlePollForParticipationsRequest(IDataConnectorEventqueueContext context,
            ScoringProgramRequest request, bool all)
        {
            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, request.Command,
                DataConnectorResponseData.PairData);
            if (!await GetServerAccessAsync(null, nameof(HandlePollForParticipationsRequest)))
            {
                return responseCreator.CreateTimeOutResponse("Could not get access to the Data Connector server.");
            }
            try
            {
                Notify(request.Command, "");
                var participationRows =
                    await context.GetNewParticipationsFromBcs(request.SessionGuid, all);
                //The data attribute has a json array with participationdto's; combine these into one list 
                var participationCollection = new List<ParticipationDTO>();
                // Each row contributes its JSON array of ParticipationDTO. Rows with JSON null
                // contribute nothing.
                foreach (var participationRow in participationRows)
                {
                    List<ParticipationDTO> participationDto =
                        JsonSerializer.Deserialize<List<ParticipationDTO>>(participationRow.Data) ??
                        new List<ParticipationDTO>();
                    participationCollection.AddRange(participationDto);
                }
                string serializedData = JsonSerializer.Serialize(participationCollection);

                //Provide the QueueDataResponse: just pass the serialized list on the response
                int upToId = participationRows.MaxOrDefault(data => data.Id);
                return responseCreator.CreateQueueDataResponse(upToId,serializedData);
            }
            catch (Exception e)
            {
                return responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }

        /// <summary>
        /// Hand-record poll, with the Handrecord response type. The merge and the upToId rules
        /// match the other poll handlers.
        /// </summary>
        private async Task<ScoringProgramResponse> HandlePollForHandrecordsRequest(IDataConnectorEventqueueContext context,
            ScoringProgramRequest request, bool all)
        {
            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, request.Command,
                DataConnectorResponseData.Handrecord);
            if (!await GetServerAccessAsync(null, nameof(HandlePollForHandrecordsRequest)))
            {
                return responseCreator.CreateTimeOutResponse("Could not get access to the Data Connector server.");
            }
            try
            {
                Notify(request.Command, "");
                var handRecordRows = await context.GetNewHandrecordsFromBcs(request.SessionGuid, all);
                //The data attribute has a json array with HandRecordDTO's; combine these into one list 
                var handRecordsConsolidated = new List<HandrecordDTO>();
                // A hand-record row is expected to hold a JSON array. Any other JSON shape throws
                // and turns the whole poll into an ExecutionFailure.
                foreach (var handrecordRow in handRecordRows)
                {
                    List<HandrecordDTO> handrecordDtos =
                        JsonSerializer.Deserialize<List<HandrecordDTO>>(handrecordRow.Data) ??
                        new List<HandrecordDTO>();
                    handRecordsConsolidated.AddRange(handrecordDtos);
                }
                string serializedResultData = JsonSerializer.Serialize(handRecordsConsolidated);

                //Provide the QueueDataResponse: just pass the serialized list on the response
                int upToId = handRecordRows.MaxOrDefault(data => data.Id);
                return responseCreator.CreateQueueDataResponse(upToId,serializedResultData);
            }
            catch (Exception e)
            {
                return responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }
#endregion
#region New Event
        /// <summary>
        /// Initializes a new event. It validates the InitDTO and every session, builds movement
        /// entities, optionally wipes the stores, starts the scoring program, clears old queue and
        /// movement data, and stores the new movement and player data. The third value is 0 on
        /// timeout, -1 on any failure, and initDto.Commands on success.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue, int commands)>
            HandleNewEventInitialization(IDataConnectorEventqueueContext eventqueueContext, 
                IDataConnectorValidationContext fullContext, ScoringProgramRequest request)
        {
            // Called before the server gate is taken, so it takes effect even if the handler then
            // times out or fails validation.
            await eventqueueContext.ResetManagementRequests();
            // The request object itself is changed. HandleRequest later enqueues the Init payload
            // using request.SessionGuid, so the forwarded row gets an empty session guid.
            request.SessionGuid = string.Empty;//needs to be empty.
            List<SessionDTO> sessionGraphs = new List<SessionDTO>(); 
            ScoringProgramResponse response = new ScoringProgramResponse();
            var command = request.Command;
            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, command);
            // A timeout returns 0 instead of -1 as the command value; HandleRequest discards that
            // value either way.
            if (!await GetServerAccessAsync(null, nameof(HandleNewEventInitialization)))
            {
                response = responseCreator.CreateTimeOutResponse("HandleNewEventInitialization timed out.");
                return (response,false,0);
            }
            InitDTO? initDto;
            try
            {
                try
                {
                    // Deserialization errors are caught below and reported as ValidationFailure
                    // with the serializer's message.
                    initDto = JsonSerializer.Deserialize<InitDTO>(request.SerializedData);
                    // Notify receives the DTO before the null check, so a null payload is still
                    // shown on the console.
                    Notify(request.Command, initDto);
                    if (initDto == null)
                    {
                        response = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty Data received.");
                        return (response,false,-1);
                    }
                    // Null collections are replaced with empty ones, so the Any, ToList and
                    // GroupBy calls below never meet a null list.
                    initDto.Sessions ??= [];
                    initDto.PlayerData ??= [];
                    initDto.Participations ??= [];
                    initDto.Handrecords ??= [];
                    // An init without sessions is rejected with the same message as a null
                    // payload.
                    if (initDto.Sessions.Any() == false)
                    {
                        response = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty Data received.");
                        return (response,false,-1);
                    }
                    //Validate each SessionDTO object
                    sessionGraphs = initDto.Sessions.ToList();
                    var errors = new List<string>();
                    // InitDTO-level validation runs first. Per-session validation runs only if it
                    // produced no messages, so the two kinds of error are never reported together.
                    initDto.Validate();
                    errors.AddRange(initDto.ValidationMessages);
                    //If there are no errors at the sessions level...
                    if (!errors.Any())
                    {
                        //Validate each Session object (specified in the InitDto) individually
                        foreach (var graph in sessionGraphs)
                        {
                            if (!graph.Validate(false))
                            {
                                // Example message: ERROR in 'Evening': msg1, msg2. Several
                                // sessions are joined with "; " into one ValidationFailure.
                                errors.Add($"ERROR in '{graph.Name}': {string.Join(", ", graph.ValidationMessages)}");
                            }
                        }
                    }
                    if (errors.Any())
                    {
                        string message = string.Join("; ", errors);
                        response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, message);
                        return (response,false,-1);
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the parsing and validation phase becomes ValidationFailure,
                    // whatever its cause.
                    DataConnectorServerLogger.LogError(e, LoggingSource);
                    response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, e.Message);
                    return (response,false,-1);
                }
                try
                {
                    var moveEntities = new List<MovementData>();
                    //Generate a full list of Entity movement data objects, containing all session data
                    string eventGuid = DtoHelper.GetEventGuid(initDto);
                    if (eventGuid.IsNullOrEmpty())
                    {
                        response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure,
                            "The initialization data carries no event guid, and its several sessions offer none to derive.");
                        return (response,false,-1);
                    }
                    // The first invalid movement aborts the whole init. Because this loop runs
                    // before any clear, start or store step, nothing in the stores has changed at
                    // that point.
                    foreach (var graph in sessionGraphs)
                    {
                        DtoHelper helper = new DtoHelper(graph);
                        var movements = helper.GetMovements();
                        foreach (var movement in movements)
                        {
                            var validationResults = movement.Validate();
                            if (validationResults.Any())
                            {
                                var message = $"Invalid movement for section {movement.Name}" +
                                              Environment.NewLine +
                                              string.Join(";", validationResults.Select(err => err.ErrorMessage));
                                response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, message);
                                return (response, false, -1);
                            }
                        }
                        // One timestamp is taken per session and shared by all of its section
                        // entities.
                        var now = DateTime.Now;
                        foreach (var section in graph.ScoringGroups.SelectMany(sg => sg.Sections))
                        {
                            // One movement entity is built per section across every scoring group
                            // of the session, each tagged with the event guid and the request's
                            // ClubId.
                            moveEntities.Add(CreateMovementEntity(now, section, eventGuid, request.ClubId));
                        }
                    }
                    //Reset the databases when requested
                    if (initDto.Commands.HasSetBits(128))
                    {
                        // With bit 128 set, both stores are wiped, the event queue first and then
                        // the validation store, before any new data is written.
                        await eventqueueContext.ClearData();
                        await fullContext.ClearData();
                    }
                    //Pls start the scoringprogram first; it is an eye candy to the arranger to show that his user action really activated the connection
                    StartBCS(initDto.Commands);
                    //Clear the queue of data sent by the BCS entity to the scoring program
                    if (!initDto.Commands.HasSetBits(128))
                    {
                        //after the reset the queue is already empty.
                        await eventqueueContext.ClearEventqueueData(
                            sessionGraphs.Select(graph => graph.SessionGuid)
                                .Concat(new[] { initDto.EventGuid })
                        );
                        //The queue is cleared. Pls also delete the movement from the validationData database. The first
                        //next movement upload for that session then can limit the comparison to the sections in the current session
                        foreach (var graph in sessionGraphs)
                        {
                            // Without bit 128, the queue rows for every session guid plus the
                            // event guid have just been cleared, and each session's stored
                            // movement validation data is removed here.
                            await fullContext.DeleteMovementValidationData(graph.SessionGuid);
                        }
                    }
                    //Add the movments to the fullContext database.
                    List<string> storageFailures = new List<string>();
                    // A storage failure is collected instead of returned at once, so player data
                    // is still attempted. By this point the program has already been started and
                    // the old data cleared, and a failure response does not undo those steps.
                    if (!await fullContext.StoreMovementData(moveEntities))
                    {
                        storageFailures.Add("the movement data could not be stored");
                    }
                    //Add the playerdata if any
                    if (initDto.PlayerData.Any())
                    {
                        // Player data is grouped by session. For example, three entries for S1 and
                        // two for S2 give two AddOrReplacePlayerData calls, each replacing that
                        // session's data.
                        var allPlayerdata = initDto.PlayerData.GroupBy(data => data.SessionGuid);
                        foreach (var group in allPlayerdata)
                        {
                            // The entities carry the request's ClubId, not a club id taken from
                            // the DTO.
                            var dataEntities = CreatePlayerDataEntities(group, request.ClubId);
                            if (!await fullContext.AddOrReplacePlayerData(group.Key, dataEntities))
                            {
                                storageFailures.Add($"the playerdata for session '{group.Key}' could not be stored");
                            }
                        }
                    }
                    // Example message: The event was not initialized: the movement data could not
                    // be stored.
                    if (storageFailures.Any())
                    {
                        response = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, 
                            "The event was not initialized: "  + string.Join("; ", storageFailures) + ".");
                        return (response, false, -1);
                    }
                    response = responseCreator.CreateOkResponse("OK");
                    // Success sets the forward flag, so HandleRequest enqueues the raw Init
                    // payload with the empty session guid.
                    return (response, true, initDto.Commands);
                }
                catch (Exception e)
                {
                    // Exceptions thrown while storing are also reported as ValidationFailure, not
                    // as ExecutionFailure.
                    DataConnectorServerLogger.LogError(e, LoggingSource);
                    response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, e.Message);
                    return (response,false,-1);
                }
            }
            finally
            {
                // The gate is released on every path that got past the acquire, including all the
                // early validation returns.
                ReleaseServerAccess();
            }
            #endregion
        }

        /// <summary>
        /// A lighter version of Init. It validates a ContinueDTO, optionally wipes only the event
        /// queue, and starts the scoring program. Its third value follows the same rule: 0 on
        /// timeout, -1 on failure, Commands on success.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue, int commands)> HandleContinuation(IDataConnectorEventqueueContext eventqueueContext,
            ScoringProgramRequest request)
        {
            // As in Init, this runs before the gate is taken, even if the handler then times out.
            await eventqueueContext.ResetManagementRequests();
            request.SessionGuid = string.Empty;//queued for the event, as Init: BCS polls and accepts it without a session.
            var command = request.Command;
            ScoringProgramResponse response = new ScoringProgramResponse();
            var responseCreator = new ScoringProgramResponseCreator(request.SessionGuid, command);
            if (!await GetServerAccessAsync(null,nameof(HandleContinuation)))
            {
                response = responseCreator.CreateTimeOutResponse("HandleContinuation timed out.");
                return (response,false,0);
            }
            ContinueDTO? continueDto;
            try
            {
                try
                {
                    // A null payload, a JSON null or malformed JSON ends the handler with an error
                    // before any store is touched.
                    continueDto = JsonSerializer.Deserialize<ContinueDTO>(request.SerializedData);
                    Notify(request.Command, continueDto);
                    if (continueDto == null)
                    {
                        response = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty Data received.");
                        return (response,false,-1);
                    }
                    var errors = new List<string>();
                    // The error list holds at most this one entry, so the joined message is the
                    // prefixed validation text alone.
                    if (!continueDto.Validate())
                    {
                        errors.Add("ERROR in ContinueDTO: " + string.Join(", ", continueDto.ValidationMessages));
                    }
                    if (errors.Any())
                    {
                        string message = string.Join("; ", errors);
                        response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, message);
                        return (response,false,-1);
                    }
                }
                catch (Exception e)
                {
                    DataConnectorServerLogger.LogError(e, LoggingSource);
                    response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, e.Message);
                    return (response,false,-1);
                }
                try
                {
                    //Reset the queue database when requested
                    if (continueDto.Commands.HasSetBits(128))
                    {
                        // With bit 128 only the event queue is cleared. Unlike Init, the
                        // validation store and its movement data are kept.
                        await eventqueueContext.ClearData();
                    }
                    //Pls start the scoringprogram first; it is an eye candy to the arranger to show that his user action really activated the connection
                    StartBCS(continueDto.Commands);
                    // OK is returned even when StartBCS declines to start the program, because its
                    // result is not checked.
                    response = responseCreator.CreateOkResponse("OK");
                    return (response, true, continueDto.Commands);
                }
                catch (Exception e)
                {
                    DataConnectorServerLogger.LogError(e, LoggingSource);
                    response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, e.Message);
                    return (response,false,-1);
                }
            }
            finally
            {
                ReleaseServerAccess();
            }
        }


        /// <summary>
        /// Applies a list of scoring groups after three consistency checks. Sections of deleted
        /// groups must be reassigned. Section letters must not repeat across the update. Every
        /// section currently stored for a listed group must still appear in the update. Only then
        /// are the group numbers written.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue )> HandleScoringGroupsUpdate(IDataConnectorValidationContext context, ScoringProgramRequest request)
        {
            var currentCommand = request.Command;
            // Used as the session for the deleted-group lookup below. The coverage check later
            // uses each group's own SessionGuid instead.
            string sessionGuid = request.SessionGuid;
            var responseCreator = new ScoringProgramResponseCreator(sessionGuid, currentCommand);
            if (!await GetServerAccessAsync(null, nameof(HandleScoringGroupsUpdate)))
            {
                ScoringProgramResponse result = responseCreator.CreateTimeOutResponse("HandleScoringGroupsUpdate timed out.");
                return (result,false);
            }

            try
            {
                // A JSON null payload gives null and an error. Malformed JSON throws and becomes
                // an ExecutionFailure in the catch.
                List<ScoringGroupDTO>? scoringGroups = JsonSerializer.Deserialize<List<ScoringGroupDTO>>(request.SerializedData);
                if (scoringGroups == null)
                {
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty request");
                    return (result,false);
                }

                var errors = new List<string>();
                // All groups are validated and their messages collected, so one response reports
                // every invalid group.
                foreach (var scoringGroup in scoringGroups)
                {
                    if (!scoringGroup.Validate())
                    {
                        string reasons = String.Join("; ", scoringGroup.ValidationMessages);
                        errors.Add($"ERROR for scoringroup {scoringGroup.ScoringGroupNumber} {reasons}");
                    }
                }
                if (errors.Any())
                {
                    string message = string.Join("; ", errors);
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, message);
                    return (result,false);
                }
                //Check that
                //1. if a scoringgroup is deleted, its sections either are also deleted or get a different scoringgroup number

                //Create a flattened list of the existing letters/scoringgroup combinations
                List<(string, string, int)> sectionIdsInUpdatedScoringGroups = scoringGroups
                    .SelectMany(scoringGroup => scoringGroup.Sections
                        .Select(s => (s.SessionGuid, s.Letters, scoringGroup.ScoringGroupNumber))
                    ).ToList();

                foreach (var scoringGroup in scoringGroups)
                {
                    if (scoringGroup.IsDeleted)
                    {
                        // Item2 of each stored section id is used as the section letters, here and
                        // in the tuple list below.
                        var scoringGroupSectionLetters =
                            (await context.GetSectionIdsForScoringGroup(sessionGuid, scoringGroup.ScoringGroupNumber))
                            .Select(id => id.Item2).ToList();
                        // The match is by letters only, ignoring session and group number, so
                        // moving a section into another group satisfies the check. Example: group
                        // 3 is deleted and holds A and B, and the update lists A under group 4; B
                        // is then unassigned.
                        var unassignedSections = scoringGroupSectionLetters.Where(letter =>
                            !sectionIdsInUpdatedScoringGroups.Any(t => t.Item2 == letter));
                        // The error response is built with the deleted group's own session guid
                        // and the Error data type, unlike the other errors here.
                        if (unassignedSections.Any())
                        {
                            string elements = string.Join(", ", unassignedSections);
                            ScoringProgramResponse result = new ScoringProgramResponseCreator(scoringGroup.SessionGuid,
                                    currentCommand, DataConnectorResponseData.Error)
                                .CreateErrorResponse(ErrorType.EntityRelationErrors,
                                    $"Scoring group {scoringGroup.ScoringGroupNumber} cannot be deleted " +
                                    $"because the sections {elements} have not been deleted nor have been assigned a different scoringgroup.");

                            return (result,false);
                        }
                    }
                }
                // The next check is unlikely to raise an error. Still is done as a corresponding
                // check is done for updates to individual sections.
                //2. check that all combinations letter/sessionguid only occur once across the scoringgroups.

                // Collect all the section letters across all scoring groups
                var allSectionLetters = scoringGroups
                    .SelectMany(sg => sg.Sections.Select(s => s.Letters))
                    .ToList();

                // Find letters that appear more than once
                var repeatedLetters = allSectionLetters
                    .GroupBy(letter => letter)
                    .Where(g => g.Count() > 1)
                    .ToList();

                // Check if there are duplicates
                if (repeatedLetters.Any())
                {
                    // Duplicates are found by grouping on Letters alone. For example, letters A,
                    // B, A across two groups report A.
                    ScoringProgramResponse result = responseCreator
                        .CreateErrorResponse(ErrorType.EntityRelationErrors, "Section '" +
                             string.Join(", ", repeatedLetters.Select(g => g.Key)) + "' is assigned to more than one scoringgroup.");
                    return (result,false);
                }
                //Check that all section letter combos in the input list appear also in the array with 
                // assigned scoringgroup numbers
                // Extract all the (SessionGuid, Letters) tuples from each SectionDTO
                // and concatenate all lists of tuples into a single flat list
                var scoringGroupTupleList = (await Task.WhenAll(
                    scoringGroups.Select(async sg =>
                        await context.GetSectionIdsForScoringGroup(sg.SessionGuid, sg.ScoringGroupNumber)
                    ).ToList())).SelectMany(tupleList => tupleList.Select(
                    el => (el.Item1, el.Item2))).ToList();
                List<(string sessionGuid, string letters)> updatedSectionIds
                    = sectionIdsInUpdatedScoringGroups.Select(s => (s.Item1, s.Item2)).ToList();
                // The stored sections are looked up for all groups at once with Task.WhenAll on
                // the same context. Each stored (session, letters) pair must occur in the update;
                // tuple equality compares both parts. Stored (S1,C) against an update listing only
                // (S1,A) and (S1,B) reports C.
                List<(string sessionGuid, string letters)> nonMatchingTuples =
                    scoringGroupTupleList.Where(tuple => !updatedSectionIds.Contains(tuple)).ToList();

                if (nonMatchingTuples.Any())
                {
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.EntityRelationErrors,
                        "The section '" + string.Join(", ", nonMatchingTuples.Select(tuple => tuple.letters)) +
                        "' will remain without a scoringgroup if this update were to be applied.");
                    return (result,false);
                }

                // The full (session, letters, group number) list is written in one call, after
                // every check has passed.
                await context.UpdateScoringGroupIdsForSections(sectionIdsInUpdatedScoringGroups);
                //The correct scoring group numbers are added to the sectionDTO structures in one data update.
                ScoringProgramResponse response =
                    responseCreator.CreateOkResponse($"Updates for {scoringGroups.Count} scoringgroups successfully processed.");
                // The flag is true, so HandleRequest also enqueues the raw scoring-group payload.
                return (response,true); 
            }
            catch (Exception e)
            {
                ScoringProgramResponse response = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
                return (response,false);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }
        
        /// <summary>
        /// Answers status queries whose Command field is a small bit set. It also passes on the
        /// shut-down command (value 1) by returning the forward flag as true.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue)> HandleManagementRequest(IDataConnectorEventqueueContext context, ScoringProgramRequest request)
        {
            //A very simple request: the data carries an DataConnectorMngmtRequest, then
            // a Dataconnectorstatus mgmt-request-response (an EventEntity in json)
            var responseCreator = new ScoringProgramResponseCreator(string.Empty,request.Command, DataConnectorResponseData.Info);
            // A timeout is reported as an error response with TimeOutError rather than through
            // CreateTimeOutResponse.
            if (!await GetServerAccessAsync(default, nameof(HandleManagementRequest)))
            {
                var response = responseCreator.CreateErrorResponse(ErrorType.TimeOutError, "HandleManagementRequest timed out.");
                return (response,false);
            }
            try
            {
                // A JSON null payload yields an InvalidArguments error. Malformed JSON throws and
                // is reported through the catch below.
                ManagementRequest? dto = JsonSerializer.Deserialize<ManagementRequest>(request.SerializedData);
                if (dto == null)
                {
                    var response = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty request");
                    return (response,false);
                }
                // Only the listed values are accepted. For example, 6 (2+4) and 12 (4+8) are
                // valid, while 10 (2+8) falls to the default case as an invalid combination.
                switch (dto.Command)
                {
                    case 1 : //Shut Down
                    {
                        var response = responseCreator.CreateOkResponse("Shut down message passed on.");
                        //forward to the callers, who then can raise the flag shutdownrequested, and shut down the system
                        return (response,true); 
                    }
                    // Every value in this group contains at least one of the bits 2, 4, 8 or 16,
                    // which decide the branch taken below.
                    case 2:
                    case 4:
                    case (2+4):
                    case 8:
                    case (4+8):
                    case 16:
                    case 18:
                    case 20:
                    case 22:
                    case 28
                        : //Send the information requested by askRuningdialogForm
                    {
                        var info = new ManagementResponse();
                        List<FromBCS> rows = new List<FromBCS>();
                        FromBCS? row = null;
                        var serverResponseData = DataConnectorResponseData.Info;
                        // Any of the bits 2, 4 or 16 selects the single-row path, which takes
                        // priority over bit 8. For example, 12 and 28 take this path, so the
                        // session-list path below is reached only by the value 8 alone.
                        if (dto.Command.HasSetBits(2) || dto.Command.HasSetBits(4) || dto.Command.HasSetBits(16) )
                        {
                            serverResponseData = DataConnectorResponseData.ServerStatusInfo;
                            //One row suffices for all three
                            row = await context.GetSingleStatusInfo(); 
                            // Without a stored status row, info stays a fresh ManagementResponse,
                            // and the masking below then runs on its defaults.
                            if (row != null)
                            {
                                // If the row's Data is JSON null, the fresh object is kept. The
                                // database path is then always overwritten with this connector's
                                // own path.
                                info = JsonSerializer.Deserialize<ManagementResponse>(row.Data) ?? info;
                                info.DataConnectorFilePath = DataConnectorCommunicator.FullDatabasePath;
                            }
                        }
                        else if (dto.Command.HasSetBits(8))
                        {
                            // Builds a combined session list from every stored status row, for the
                            // value 8.
                            serverResponseData = DataConnectorResponseData.ServerSessionInfo;
                            // add the info in the stored rows into info
                            rows = await context.GetAllStatusInfo();
                            // Rows whose Data is JSON null are dropped. The trailing ! only
                            // silences the nullable warning and does not change behaviour.
                            List<ManagementResponse> parsedData = rows.Select(statusRow =>
                                    JsonSerializer.Deserialize<ManagementResponse>(statusRow.Data))
                                .Where(storedResponse => storedResponse != null)
                                .ToList()!;
                            // Sessions from all rows are flattened into one list, and each
                            // session's sections are sorted by their letters.
                            IEnumerable<SessionInfoDTO> sessions = parsedData.SelectMany(storedResponse => storedResponse.SessionInformation).Select(si =>
                            {
                                return new SessionInfoDTO
                                {
                                    EventGuid = si.EventGuid,
                                    SessionGuid = si.SessionGuid,
                                    SessionDateTime = si.SessionDateTime,
                                    SessionName = si.SessionName,
                                    Sections = si.Sections.OrderBy(section => section.SectionLetters).ToArray()
                                };
                            });
                            // EventGuid starts empty and ScoringFilePath comes from the first
                            // parsed row, though the masking below blanks it unless bit 4 is set.
                            info = new ManagementResponse
                            {
                                EventGuid = "",
                                IsRunning = false,
                                ScoringFilePath = 
                                    parsedData.FirstOrDefault()?.ScoringFilePath,
                                DataConnectorFilePath  = DataConnectorCommunicator.FullDatabasePath,
                                SessionInformation = sessions.ToArray()
                            };
                        }
                        else //0
                        {
                            serverResponseData = DataConnectorResponseData.Info;
                        }
                        // In OnlineRemote mode no process lookup is made, so IsRunning is always
                        // false there. That clears EventGuid and, unless bit 8 is set, the session
                        // list.
                        var runningProcess = ConnectionMode == DataConnectorConnectionMode.OnlineRemote
                            ? null
                            : ProcessUtilities.FileUtil.GetProcess(ApplicationName);
                        // IsRunning reflects whether a process named ApplicationName was found on
                        // this machine.
                        info.IsRunning = runningProcess != null;
                        if (!info.IsRunning)
                        {
                            info.EventGuid = "";
                        }
                        // The session list survives only when bit 2 is set and the program is
                        // running, or when bit 8 is set. For example, 6 with the program running
                        // keeps it, while 4 clears it.
                        if (!dto.Command.HasSetBits(2) || !info.IsRunning)
                        {
                            if (!(dto.Command.HasSetBits(8)))
                            {
                                info.SessionInformation = [];
                            }
                        }
                        // For the value 8 alone, both path fields end up empty: bit 4 is not set
                        // here, and bit 16 is not set below, so the ScoringFilePath taken from the
                        // rows is blanked too.
                        if (!dto.Command.HasSetBits(4))
                        {
                            info.ScoringFilePath = "";
                        }
                        // The database path is reported only when bit 16 is requested.
                        if (!dto.Command.HasSetBits(16))
                        {
                            info.DataConnectorFilePath = "";
                        }

                        string rawdata = JsonSerializer.Serialize(info);
                        // The response uses -1 as its queue id, so LogResponse logs no queue item
                        // for it. The data type is the one chosen by the branch above.
                        var response = responseCreator.CreateQueueDataResponse(-1,rawdata, serverResponseData);
                        return (response,false); //Do not forward the management request
                    }
                    default: //0
                    {
                        // Reached by the value 0 and by every combination not listed above.
                        var response = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure,
                            $"Invalid combination of commands ({dto.Command})");
                        return (response, false);
                    }
                }
            }
            catch (Exception e)
            {
                DataConnectorServerLogger.LogError(e, LoggingSource);
                // Uses the overload that builds the error response from the exception itself.
                var response = responseCreator.CreateErrorResponse(e);
                return (response, false);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }

        /// <summary>
        /// Handles a change to one section. A deleted section has its stored validation data
        /// removed and is enqueued. Otherwise the new movement is checked, compared with the stored
        /// original, stored in full, and its difference enqueued. The forward flag it returns is
        /// overwritten to false by HandleRequest.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue)> HandleSectionUpdate(
            IDataConnectorEventqueueContext eventqueueContext, IDataConnectorValidationContext fullContext, ScoringProgramRequest request)
        {
            var currentCommand = request.Command;
            // This session guid is used for the queue row, while the stored-data lookups use the
            // DTO's own SessionGuid.
            string sessionGuid = request.SessionGuid;
            var responseCreator = new ScoringProgramResponseCreator(sessionGuid, currentCommand);
            if (!await GetServerAccessAsync(null, nameof(HandleSectionUpdate)))
            {
                ScoringProgramResponse result = responseCreator.CreateTimeOutResponse("HandleSectionUpdate timed out.");
                return (result,false);
            }
            try
            {
                SectionUpdateDTO? updatedSection = JsonSerializer.Deserialize<SectionUpdateDTO>(request.SerializedData);
                // Notify sees the DTO before the null check, as in Init.
                Notify(currentCommand,updatedSection);
                if (updatedSection == null)
                {
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments, "Empty request");
                    return (result,false);
                }
                // A failed validation returns all of its messages joined with "; " as one
                // ValidationFailure.
                if (!updatedSection.Validate())
                {
                    string reasons = string.Join("; ", updatedSection.ValidationMessages);
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, reasons);
                    return (result,false);
                }
                // Deletion skips the movement checks. It needs only the removal of the stored
                // validation data for that session and those letters.
                if (updatedSection.IsDeleted)
                {
                    //Remove the data for the deleted section from the  Data Connector database
                    if (!await fullContext.DeleteMovementValidationData(updatedSection.SessionGuid,updatedSection.Letters))
                    {
                        ScoringProgramResponse result = responseCreator.CreateErrorResponse(
                            ErrorType.DatabaseError,
                            $"The old movement for section {updatedSection.Letters} ({updatedSection.SessionGuid}) could not be removed from the Data Connector database. ");
                        return (result, false);
                    } 
                    //Forward both to BCS event queue, and return to the caller to ollow the flow
                    await ForwardToBcsQueue(eventqueueContext, currentCommand, sessionGuid,
                        JsonSerializer.Serialize(updatedSection), request.ClubId);
                    // The queued and returned data is the re-serialized DTO, not the raw request
                    // text. The response has queue id -1 and the Info data type.
                    return (responseCreator.CreateQueueDataResponse(-1, JsonSerializer.Serialize(updatedSection), DataConnectorResponseData.Info), true);
                }
                ( bool valid, List<string> errors) = await CheckMovementData(updatedSection);
                // Movement check failures are reported as EntityRelationErrors, with all their
                // messages joined.
                if (!valid)
                {
                    string newMovementErrors = string.Join("; ", errors);
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.EntityRelationErrors, newMovementErrors);
                    return (result,false);
                }
                // Looks up the stored original section and its event guid. When no event guid
                // comes back, the first stored validation row of the session supplies it.
                var (originalSection, eventGuid) = 
                    await GetSectionGraphForValidation(fullContext, updatedSection.SessionGuid, updatedSection.Letters);
                if (eventGuid.IsNullOrEmpty())
                {
                    // If the session has no stored validation data at all, the update is refused
                    // with an InternalError, since Init should have stored it.
                    var validationData = (await fullContext.GetMovementValidationData(updatedSection.SessionGuid)).FirstOrDefault();
                    if (validationData == null)
                    {
                        ScoringProgramResponse response = responseCreator.CreateErrorResponse(ErrorType.InternalError,
                            $"For updated section '{updatedSection.Letters}', (session: {updatedSection.SessionGuid}) no original section could be found.{Environment.NewLine} " +
                            "This section should have been uploaded during initialization.");
                        return (response, false);
                    }
                    eventGuid = validationData.EventGuid;
                }
                //if no original movement has been found the HasExplicitParticipations need not be checked...
                if (originalSection != null && originalSection.HasExplicitParticipations != updatedSection.HasExplicitParticipations)
                {
                    // Only checked when an original exists. A section cannot switch between
                    // explicit and implicit participations after it was created.
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure,
                        $"Section '{updatedSection.Letters}' ({updatedSection.SessionGuid}) was created with {nameof(originalSection.HasExplicitParticipations)}={originalSection.HasExplicitParticipations}, " +
                        $"but the update specifies {updatedSection.HasExplicitParticipations}. This value cannot change.");
                    return (result, false);
                }
                // Without an original, the whole updated section is used as the update. Otherwise
                // DtoHelper builds a difference, and a null result is reported as an error below.
                var updateDto = originalSection == null? updatedSection : 
                    DtoHelper.CreateMovementUpdateDTO(originalSection,updatedSection);
                ScoringProgramResponse updateResponse;
                // An InternalError here stores and forwards nothing, but the method still returns
                // the flag true.
                if (updateDto == null)
                {
                    updateResponse = responseCreator.CreateErrorResponse(ErrorType.InternalError,
                        $"The new movement could not be compared to the old one due to an error.");
                }
                // an update without tables that cannot be made a keep-alive update changes nothing
                else if (!updateDto.Tables.Any() && !DtoHelper.TryMakeKeepAliveOnlyUpdate(originalSection!, updateDto))
                {
                    // A difference with no tables that DtoHelper cannot turn into a keep-alive
                    // update changes nothing. It produces a warning, and nothing is stored or
                    // enqueued.
                    updateResponse = responseCreator.CreateWarningResponse(ErrorType.BctWarnings, "The new movement is identical to the old one.");
                }
                else 
                {
                    // update is ok: store new movmentdata and pass it on via the eventqueue
                    var movementEntity = CreateMovementEntity(DateTime.Now, updatedSection, eventGuid, request.ClubId);
                    // The entity holds the full updated section, while the queue below receives
                    // only the difference. The store comes first, so a storage failure returns
                    // before anything is queued.
                    if (!await fullContext.StoreMovementData(
                            new []{movementEntity})) /*Store the full movement!*/
                    {
                        ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure,$"The new movement for section {updatedSection.Letters} ({updatedSection.SessionGuid}) " +
                                                                                                                      $"could not be stored in the Data Connector database.");
                        return (result, false);
                    }
                    // Enqueued under the request's session guid and ClubId. HandleRequest then
                    // skips its own forward for this command.
                    await ForwardToBcsQueue(eventqueueContext, currentCommand, sessionGuid, 
                        JsonSerializer.Serialize(updateDto), request.ClubId);
                    updateResponse = responseCreator.CreateQueueDataResponse(-1, JsonSerializer.Serialize(updateDto), DataConnectorResponseData.Info);
                }
                // Reached for the error, warning and success outcomes alike, all with the flag
                // true, which HandleRequest overrides.
                return (updateResponse, true);
            }
            catch (Exception e)
            {
                ScoringProgramResponse response = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
                return (response,false);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }

        /// <summary>
        /// Adds a session to a running event. It rejects section letters and scoring-group numbers
        /// the event already uses, checks each new movement, stores the movements and player data,
        /// and enqueues the DTO under the event guid.
        /// </summary>
        private async Task<(ScoringProgramResponse response, bool forwardToBcsQueue)> HandleAddSession(
            IDataConnectorValidationContext fullContext,
            IDataConnectorEventqueueContext eventqueueContext, 
            ScoringProgramRequest request)
        {
            var currentCommand = request.Command;
            // The request's SessionGuid is read as the event guid here, for the lookups, the
            // stored entities and the queue row.
            var eventGuid = request.SessionGuid;
            var responseCreator = new ScoringProgramResponseCreator(eventGuid, currentCommand);
            if (!await GetServerAccessAsync(null, nameof(HandleAddSession)))
            {
                ScoringProgramResponse result =
                    responseCreator.CreateTimeOutResponse("HandleAddSession timed out.");
                return (result, false);
            }
            List<SectionDTO> newSections = new List<SectionDTO>();
            try
            {
                AddSessionDTO? addSessionDto =
                    JsonSerializer.Deserialize<AddSessionDTO>(request.SerializedData);
                if (addSessionDto == null)
                {
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.InvalidArguments,
                        "Empty request");
                    return (result, false);
                }
                if (!addSessionDto.Validate())
                {
                    string reasons = string.Join("; ", addSessionDto.ValidationMessages);
                    ScoringProgramResponse result =
                        responseCreator.CreateErrorResponse(ErrorType.ValidationFailure, reasons);
                    return (result, false);
                }

                // Collects every section from every scoring group of the new session.
                newSections = addSessionDto.Session
                    .ScoringGroups.SelectMany(sg => sg.Sections)
                    .ToList();
                (List<string> usedLetters, List<int> usedNumbers) = await fullContext.GetSectionLettersAndScoringGroupNumbersForEvent(eventGuid);
                var movementAddedLetters =  newSections.Select(s => s.Letters).ToList();
                // Example: the event uses A and B, and the new session brings B and C. The
                // intersection is B, and the request is refused naming B.
                var matching = usedLetters.Intersect(movementAddedLetters).ToList();
                if (matching.Any())
                {
                    string message = "The sections " + string.Join(", ", matching) +
                                                   " are already used by the running session. Please specify other letters for the sections of the added session.";
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure,message);
                    return (result, false);
                }
                var movementAddedScoringGroupNumbers =  addSessionDto.Session.ScoringGroups.ToList().Select(s => s.ScoringGroupNumber).ToList();
                // The same collision check for scoring-group numbers. For example, used numbers 1
                // and 2 against new numbers 2 and 3 report 2.
                var matchingNumbers = usedNumbers.Intersect(movementAddedScoringGroupNumbers).ToList();
                if (matchingNumbers.Any())
                {
                    string message = "The scoringgroup numbers " + string.Join(", ", matchingNumbers) +
                                                   " are already used by the running session. Please specify other numebers for the scoringgroups of the added session.";
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ValidationFailure,message);
                    return (result, false);
                }
                foreach (var section in newSections)
                {
                    // A fresh list is made for each section, so it holds at most one joined entry.
                    // The first section that fails ends the handler.
                    List<string> validationMessages = new List<string>();
                    var (valid, errorMessages) = await CheckMovementData(section);
                    if (!valid)
                    {
                        string problem = String.Join("; ", errorMessages);
                        validationMessages.Add(problem);
                    }
                    if (validationMessages.Any())
                    {
                        string reasons = "Movement error: " + string.Join("; ", validationMessages);
                        ScoringProgramResponse result =
                            responseCreator.CreateErrorResponse(ErrorType.EntityRelationErrors, reasons);
                        return (result, false);
                    }
                }
                //Add the movments to the fullContext database.
                List<string> storageFailures = new List<string>();
                // Select is deferred, so each entity is created while StoreMovementData enumerates
                // it, each with its own DateTime.Now.
                if (!await fullContext.StoreMovementData(newSections.Select(s => 
                        CreateMovementEntity(DateTime.Now, s, eventGuid,request.ClubId))))
                {
                    storageFailures.Add("the movement data could not be stored");
                }
                // Runs even if the movement store failed. A null PlayerData list still replaces
                // the session's player data with an empty set. The entities use the DTO's ClubId,
                // not the request's.
                if (!await fullContext.AddOrReplacePlayerData(
                        addSessionDto.Session.SessionGuid,
                        CreatePlayerDataEntities(addSessionDto.PlayerData ?? [], addSessionDto.ClubId)))
                {
                    storageFailures.Add($"the playerdata for session '{addSessionDto.Session.SessionGuid}' could not be stored");
                }
                // Example message: The session was not added: the movement data could not be
                // stored.
                if (storageFailures.Any())
                {
                    ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, 
                        "The session was not added: "  + string.Join("; ", storageFailures) + ".");
                    return (result, false);
                }
                // Enqueued only after both stores succeeded, as the re-serialized AddSessionDTO
                // under the event guid.
                await ForwardToBcsQueue(eventqueueContext, currentCommand, eventGuid, 
                    JsonSerializer.Serialize(addSessionDto),request.ClubId);
            }
            catch (Exception e)
            {
                ScoringProgramResponse result = responseCreator.CreateErrorResponse(ErrorType.ExecutionFailure, e.Message);
                return (result, false);
            }
            finally
            {
                ReleaseServerAccess();
            }
            // Built after the finally block, so the gate has already been released when the OK
            // response is created.
            return (responseCreator.CreateOkResponse("New session accepted."), true);
        }

        /// <summary>
        /// Start the program 'BMPro.exe' with a number of program arguments to make it connect with the Data Connector.
        /// The program must always put this Data Connector in listen-pipe mode and create the movement file.
        /// NB pls observe this code ignores the value of the HasBeenStarted flag. This was done because the Scoringprogram/dataconnector and Quavovio may get out
        /// of sync via the LAN or switching to the same session directly (going back e.g. from Quavovio to InputappOrScoringprogram e.g.) without the operator connecting to
        /// the data connector from the menu item 'BCS Quavovio' of the HMI) 
        /// </summary>
        /// <param name="requestCommands"></param>
        private bool StartBCS(int requestCommands)
        {
            // Returns false without doing anything in OnlineRemote mode or when bit 1 is clear.
            // True means a process was already running or a start was issued.
            if (ConnectionMode == DataConnectorConnectionMode.OnlineRemote) //Start on the program connecting to this data connector
            {
                return false;
            }
            if (requestCommands.HasSetBits(1) == false)
            {
                return false;
            }
            try
            {
                // A process already found under ApplicationName counts as success, and no
                // arguments are logged.
                if (ProcessUtilities.FileUtil.GetProcess(ApplicationName) != null)
                {
                    //Do not start a second installation of the scoringprogram.
                    return true;
                }
                string executable;
                // Reads the ExePath value from a key under HKEY_LOCAL_MACHINE. A missing key
                // returns false.
                using var infoPathKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BellaLin BV\BCS.Net\InfoForExternalProgram");
                if (infoPathKey == null)
                {
                    return false;
                }
                // If the value is absent, the ToString call throws. The catch below then logs the
                // exception and returns false.
                executable = infoPathKey!.GetValue("ExePath")!.ToString()!;

                // Each listed mode maps to itself and any other value maps to Default, so the -q
                // argument carries the mode name.
                DataConnectorConnectionMode quavovioMode = ConnectionMode switch
                {
                    DataConnectorConnectionMode.OnLocalPC => DataConnectorConnectionMode.OnLocalPC,
                    DataConnectorConnectionMode.OnlineRemote => DataConnectorConnectionMode.OnlineRemote,
                    DataConnectorConnectionMode.OnLanServer => DataConnectorConnectionMode.OnLanServer,
                    _ => DataConnectorConnectionMode.Default
                };
                //BMview is started in listen named pipe mode; BMview in this mode is not to be used as stand alone program: 'Switch the Quavovioserver off' 
                List<string> programArguments =
                    [
                        "-ptrue",
                    "-n",
                    $"-q{quavovioMode}"];
                // Bits 2, 4, 8 and 16 each add one switch, in that order: -s, -r, -a and -m.
                if (requestCommands.HasSetBits(2))
                {
                    programArguments.Add("-s");
                }
                if (requestCommands.HasSetBits(4))
                {
                    programArguments.Add("-r");
                }
                if (requestCommands.HasSetBits(8))
                {
                    programArguments.Add("-a");
                }
                if (requestCommands.HasSetBits(16))
                {
                    programArguments.Add("-m");
                }
                bool addDebugFile = false;
                // Bit 64 adds -ldebug at once and -d at the very end. Bit 32's -c is added in
                // between, so it sits between the two debug switches.
                if (requestCommands.HasSetBits(64))
                {
                    programArguments.Add("-ldebug");
                    addDebugFile = true;
                }
                if (requestCommands.HasSetBits(32))
                {
                    programArguments.Add("-c");
                }

                if (addDebugFile)
                {
                    programArguments.Add("-d");
                }
                // Example: Commands 67 (1+2+64) in OnLocalPC mode gives "-ptrue -n -qOnLocalPC -s
                // -ldebug -d".
                string args = String.Join(" ", programArguments);

                // The full argument string is logged with the STARTUP: prefix before the launch,
                // so the record exists even if the start then throws.
                var startupRequestLogInfo = new DataConnectorLogCreator<ScoringProgramDataConnectorCommands>.DataConnectorLogRecord(Debug, LoggingSource,ScoringProgramDataConnectorCommands.None,String.Empty, "STARTUP:" + args);
                DataConnectorServerLogger.LogRecord(startupRequestLogInfo);
                // The launch call gets the executable path, the argument string and null for its
                // third parameter.
                FileUtil.StartProcess(executable, args, null);
                return true;
            }
            catch (Exception e)
            {
                DataConnectorServerLogger.LogError(e, LoggingSource);
                return false;
            }
        }

        /// <summary>
        /// Marks queued rows from BCS as accepted up to upToId, under the server gate, and turns
        /// the outcome into an ErrorType and a message instead of throwing.
        /// </summary>
        private async Task<(ErrorType etype, string message)> AcceptQueueData(IDataConnectorEventqueueContext context, string sessionGuid,
            DataConnectorCommandsFromBCS command, int upToId)
        {
            if (!await GetServerAccessAsync(null, nameof(AcceptQueueData)))
            {
                return (ErrorType.TimeOutError, "Could not get access to the Data Connector server.");
            }

            try
            {
                //Realize sessionGuid may be empty!
                await context.AcceptQueueDataFromBcs(sessionGuid, command, upToId);
                // Example message: PutResults executed successfully.
                return (ErrorType.Success, $"{command} executed successfully.");
            }
            catch (Exception e)
            {
                // Exceptions are logged and returned as ExecutionFailure with the exception's
                // message.
                DataConnectorServerLogger?.LogError(e, LoggingSource);
                return (ErrorType.ExecutionFailure, e.Message);
            }
            finally
            {
                ReleaseServerAccess();
            }
        }

#region Logging
        /// <summary>
        /// Writes a request header and, when present, its formatted JSON as Debug lines. The remark
        /// is appended after the session guid, for example "SessionGuid: 'abc' 10th management
        /// request".
        /// </summary>
        protected override void LogRequest(ScoringProgramRequest request, int? eventQueueItemId,
            string remark = "")
        {
            try
            {
                // The payload is passed through HumanReadableJson before CreateRequestLogContent
                // splits the record into a header and a JSON part.
                DataConnectorLogCreator<ScoringProgramDataConnectorCommands>.DataConnectorLogRecord logData = new (Debug,
                    LoggingSource,request.Command, DataConnectorLogCreator<ScoringProgramDataConnectorCommands>.DataConnectorLogRecord.HumanReadableJson(request.SerializedData),
                    $"SessionGuid: '{request.SessionGuid}' " + remark);
                (string header, string json) = DataConnectorServerLogger.CreateRequestLogContent(logData, eventQueueItemId);
                ScoringProgramRequestHandlingLogger.Debug(header);
                if (!json.IsNullOrEmpty())
                    ScoringProgramRequestHandlingLogger.Debug(json);
            }
            catch (Exception e)
            {
                // Logging failures are reported and swallowed, so they never reach HandleRequest.
                ReportRequestLoggingFailure(e, nameof(LogRequest));
            }
        }

        protected override void LogResponse(ScoringProgramResponse response) //To avoid confusion, only log responses from which valid requests were created
        {
            try
            {
                // Ids of 0 or less, such as the -1 from management and section responses or an
                // unset id, are logged as no queue item.
                int? queueItemNumber = response.LastQueueItemId <= 0
                    ? null
                    : response.LastQueueItemId;
                DataConnectorLogCreator<ScoringProgramDataConnectorCommands>.DataConnectorLogRecord logData = new(Debug, LoggingSource,response.RequestCommand,
                    DataConnectorLogCreator<ScoringProgramDataConnectorCommands>.DataConnectorLogRecord.HumanReadableJson(response.SerializedData),
                    $"SessionGuid: '{response.SessionGuid}'");

                (string header, string json) =
                    DataConnectorServerLogger.CreateResponseLogContent(logData,
                        response.DataType, response.ErrorType, queueItemNumber);
                // The header and the JSON go out as separate Debug lines, and an empty JSON part
                // is skipped.
                ScoringProgramRequestHandlingLogger.Debug(header);
                if (!json.IsNullOrEmpty())
                    ScoringProgramRequestHandlingLogger.Debug(json);
            }
            catch (Exception e)
            {
                ReportRequestLoggingFailure(e, nameof(LogResponse));
            }
        }
#endregion
        /// <summary>
        /// Add the request to the table for forwarding to the BCS entity layer. The table of Eventtype 'ScoringProgramEvent' is not trimmed to the data for
        /// the calling session: the same data may be forwarded to the BCS entity layer and some of the results many end up being switched around in the BCS entity
        /// layer db (if a pair has been sitting out then later played) 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="command">the command to enqueue</param>
        /// <param name="sessionGuid">The session the data belongs to</param>
        /// <param name="serializedDTO">The serialized data to enqueue</param>
        /// <param name="clubId"></param>
        /// <returns>The id of the stored queue item</returns>
        private async Task<int> ForwardToBcsQueue(IDataConnectorEventqueueContext context,
            ScoringProgramDataConnectorCommands command, string sessionGuid, String serializedDTO, string? clubId)
        {
            //Persist the input data in the eventqueue context
            var now = DateTime.Now;
            // The command is cast between enums by its numeric value, so each forwarded command
            // must have the same underlying value in DataConnectorCommandsToBCS. Both timestamps
            // share one DateTime.Now.
            var entity = new ForBCS()
            {
                ClubId = clubId,
                Command = (DataConnectorCommandsToBCS)command,
                SessionGuid = sessionGuid,
                Data = serializedDTO,
                TimeCreated = now,
                TimeUpdated = now
            };
            await context.StoreRequest(entity); //CAN THROW AN EXCEPTION...
            // Returns the entity's Id as it stands after StoreRequest. HandleRequest puts it in
            // LastQueueItemId, while the section and session handlers ignore it.
            return entity.Id;
        }
    
        /// <summary>
        /// Only writes a console line built by DescribeForConsole with the label "Scoring program".
        /// Nothing goes to the log files here.
        /// </summary>
        protected override void Notify<T>(ScoringProgramDataConnectorCommands command, T parameter) //iclude the command data in the log output
        {
            WriteToConsole(DescribeForConsole("Scoring program",command,parameter));
        }
        /// <summary>
        /// Passes ConsoleColor.Green and ConsoleColor.White to the two-colour overload for every
        /// message from this handler.
        /// </summary>
        public void WriteToConsole(string message)
        {
            WriteToConsole(message, ConsoleColor.Green, ConsoleColor.White);
        }
}
