/*
 * Validates and answers the connector's incoming requests: settings updates, board results, call
 * status updates, hand records, player data and participations, plus lookups of a section's
 * movement, a session's movements and one player. Most Handle methods follow one path: take the
 * shared server gate, deserialize the JSON payload, pass it to Notify, reject empty or
 * self-invalid items, then check each (session, section) group against the movement stored through
 * the validation context, and release the gate in a finally block. The returned flag tells the
 * caller whether the data may be forwarded to the queue, or for lookups whether the request
 * succeeded, and the ResponseCreator builds every response. Handlers that share one SemaphoreSlim
 * exclude each other, because their gates wait on the same semaphore.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Extensions;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using BellaLin.Framework.Net5.Extensions;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;
using BellaLin.Framework.Net5.Threading;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// Base class for request handlers.
/// </summary>
public abstract class RequestHandler<TCommand, TRequest, TResponse>
    where TCommand : Enum 
    where TRequest : class 
    where TResponse : class, new()
{
    protected const string ApplicationName = "BMPro";

    /// <summary>
    /// Static fields in a generic class exist once per combination of type arguments, so each
    /// closed RequestHandler type has its own copies of these loggers, the failure flag and the
    /// console lock.
    /// </summary>
    private static readonly ILoggingService DebugLogger = LoggingProvider.GetLogger("DebugLogger");
    private static readonly ILoggingService ErrorLogger = LoggingProvider.GetLogger("ErrorLogger");
    /// <summary>
    /// Built from both the debug and the error logger. It is used only by
    /// ReportRequestLoggingFailure, so a tracing failure is handed to both.
    /// </summary>
    private static readonly ILoggingService CompositeErrorLogger = new CompositeLogger(DebugLogger, ErrorLogger);
    /// <summary>
    /// One gate per handler instance, built with only the shared semaphore. It therefore uses the
    /// gate's default time-out of 5000 ms, has no logger and no refusal callback. A refused caller
    /// learns of the refusal only through the false result.
    /// </summary>
    private readonly ServerAccessGate _gate;

    /// <summary>
    /// Kept as factories rather than instances. Each GetDataConnector...Context call invokes the
    /// delegate again, so whether a caller gets a fresh or a shared context depends on the delegate
    /// passed in.
    /// </summary>
    private readonly Func<IDataConnectorValidationContext> _getValidationContext;
    private readonly Func<IDataConnectorEventqueueContext> _getEventqueueContext;

    /// <summary>
    /// Set once by ReportRequestLoggingFailure and never reset, so a tracing failure is reported at
    /// most once for the lifetime of this closed generic type.
    /// </summary>
    private static bool _requestLoggingFailureReported;
    /// <summary>
    /// Serializes the colour change, write and reset in WriteToConsole, so concurrent writers
    /// cannot print a line in another writer's colours.
    /// </summary>
    private static readonly object _consoleLock = new();

    /// <summary>
    /// Every catch block that logs goes through this logger's LogError, together with
    /// LoggingSource, and StorePlayerDataForFutureValidation writes its failure record through
    /// LogRecord.
    /// </summary>
    protected abstract DataConnectorLogCreator<TCommand> DataConnectorServerLogger { get; set; }

    public RequestHandler(Func<IDataConnectorValidationContext> getValidationContext,
                          Func<IDataConnectorEventqueueContext> getEventqueueContext,
                          DataConnectorLoggingSource loggingSource,
                          DataConnectorConnectionMode connectionMode,
                          SemaphoreSlim? sharedAccessSemaphore = null
        )
    {
        LoggingSource = loggingSource;
        _getValidationContext = getValidationContext;
        _getEventqueueContext = getEventqueueContext;
        // A null semaphore gives this handler a private one-slot semaphore, so it then excludes
        // only its own concurrent calls and not those of other handlers.
        _gate = new(sharedSemaphore: sharedAccessSemaphore);
        ConnectionMode = connectionMode;
    }

    /// <summary>
    /// Passed with every error logged by this class, so log entries can be traced back to the
    /// source that created the handler.
    /// </summary>
    public DataConnectorLoggingSource LoggingSource { get; private set; }

    public DataConnectorConnectionMode ConnectionMode { get; }
    /// <summary>
    /// Process a request and generate an appropriate response.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public abstract Task<(TResponse response, bool continueReading)> HandleRequest(TRequest request);

    protected abstract void LogRequest(TRequest request, int? eventQueueItemId, string remark = "");

    protected abstract void LogResponse(TResponse response);

    /// <summary>
    /// Notify the UI of the activity
    /// </summary>
    /// <param name="command"></param>
    /// <param name="parameter"></param>
    protected abstract void Notify<T>(TCommand command, T parameter);

    /// <summary>
    /// Invokes the stored factory on each call rather than caching its result.
    /// </summary>
    public IDataConnectorValidationContext GetDataConnectorValidationContext() => _getValidationContext();

    public IDataConnectorEventqueueContext GetDataConnectorEventqueueContext() => _getEventqueueContext();

    /// <summary>
    /// CallerMemberName fills in the calling method, which the gate stores as the current holder
    /// while access is held. The handlers below pass their own name explicitly instead.
    /// </summary>
    protected Task<bool> GetServerAccessAsync(int? timeOut = null, [CallerMemberName] string caller = "") => _gate.GetServerAccessAsync(timeOut, caller);

    /// <summary>
    /// Waits with the gate's default time-out, because no time-out argument is passed.
    /// </summary>
    protected Task<bool> GetServerAccessAsync(string calledMethodName) => _gate.GetServerAccessAsync(null, calledMethodName);

    /// <summary>
    /// Must follow a successful GetServerAccessAsync exactly once. Every handler here returns on a
    /// refusal before entering its try block, so a caller that never got access never releases, and
    /// the finally block releases after every granted path, including returns from inner catch
    /// blocks.
    /// </summary>
    protected void ReleaseServerAccess() => _gate.ReleaseServerAccess();

    /// <summary>
    /// Creates player data dto's.
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns>PlayerData entity.</returns>
    protected static IEnumerable<Entities.PlayerData> CreatePlayerDataEntities(IEnumerable<PlayerDataDTO> dtos, string clubId)
        => dtos
            .DistinctBy(e => (e.PlayerNumber, SessionGuid: e.SessionGuid
                            ))
            .Select(dto =>
                    new Entities.PlayerData
                    {
                        ClubId = clubId,
                        OrganizationId = dto.SessionGuid ?? String.Empty,
                        SessionGuid = dto.SessionGuid ?? String.Empty,
                        PlayerNumber = dto.PlayerNumber ?? String.Empty,
                        FirstName = dto.FirstName ?? String.Empty,
                        LastName = dto.LastName ?? String.Empty,
                        CountryCode = dto.CountryCode ?? String.Empty
                    });

    /// <summary>
    /// Validates a list of settings DTOs in four steps and stops at the first one that fails: the
    /// payload must not be empty, every DTO must pass Validate, no SectionLetters value may occur
    /// twice, and every (SessionGuid, SectionLetters) group must have a stored movement. Only when
    /// all four pass does it return true, telling the caller to forward the data to the queue. The
    /// movement lookup uses this method's sessionGuid argument together with each group's letters.
    /// Failures return false with a NoData, LogicalError or InternalError response.
    /// </summary>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleQuavovioSettingsUpdateAsync<TQuavovioSettings>(ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                                                                 IDataConnectorEventqueueContext eventqueueContext,
                                                                                                                                 IDataConnectorValidationContext validationContext,
                                                                                                                                 string? sessionGuid,
                                                                                                                                 TCommand command,
                                                                                                                                 string jsonData
                                                                                                                                )
        where TQuavovioSettings : QuavovioSettingsDTO
    {
        // Left unassigned here. Every return path assigns it from the ResponseCreator first.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleQuavovioSettingsUpdateAsync)))
        {
            // This return comes before the try block, so ReleaseServerAccess is not called for
            // access that was never granted.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleQuavovioSettingsUpdateAsync)} timed out.");
            return (false, response);
        }

        // The try/finally wraps every path after access is granted, so the gate is released on
        // each return, including those inside the inner catch blocks.
        try
        {
            // Initialized so that it is definitely assigned after the inner try, whose catch block
            // always returns.
            List<TQuavovioSettings> dtos = new List<TQuavovioSettings>();

            try
            {
                // A JSON literal null deserializes to null, and the ?? [] turns it into an empty
                // list, so it reaches the "No data" branch instead of throwing. Malformed JSON
                // throws and ends in the InternalError response below.
                dtos = JsonSerializer.Deserialize<List<TQuavovioSettings>>(jsonData) ?? [];

                // Notify runs before any validation, so it also receives payloads that are
                // rejected a few lines later, including empty ones.
                Notify(command, dtos);

                if (!dtos.Any())
                {
                    //No data received from client. Error
                    response = responseCreator.CreateNoDataResponse("No data");
                    return (false, response);
                }

                // ToList materializes the filter, so Validate runs once per DTO, and both the Any
                // check and the message join work on the same list.
                var invalidDtos = dtos.Where(dto => !dto.Validate()).ToList();

                if (invalidDtos.Any())
                {
                    // The messages of all failing DTOs are flattened into one string, separated by
                    // "; ".
                    var errorMessage = string.Join("; ", invalidDtos.SelectMany(dto => dto.ValidationMessages));

                    response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                    return (false, response);
                }

                // The grouping is by SectionLetters alone, so two settings for section A in
                // different sessions also count as duplicates. For example, letters A, A and B
                // give the single message "Duplicate (2) settings for section 'A'".
                List<string> duplicateCheckMessages = [];

                //Actions all fine, but we need to check for duplicates by SectionLetters
                var sectionLetterDuplicates = dtos.GroupBy(settings => settings.SectionLetters)
                                                  .ToList()
                                                  .Where(g => g.Count() > 1);

                // Each duplicated section adds one message, so every clash is reported in one
                // response rather than only the first.
                foreach (var group in sectionLetterDuplicates)
                {
                    duplicateCheckMessages.Add($"Duplicate ({group.Count()}) settings for section '{group.Key}'");
                }

                if (duplicateCheckMessages.Any())
                {
                    var errorMessage = string.Join("; ", duplicateCheckMessages);

                    response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                    return (false, response);
                }
            }
            catch (Exception exc)
            {
                // A deserialization or validation exception is logged, and its message goes back
                // to the client as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }

            try
            {
                // Each distinct (SessionGuid, SectionLetters) pair is looked up once, however many
                // settings it holds.
                var settingsToSessionSectionGroups = dtos.GroupBy(d => (d.SessionGuid, d.SectionLetters));

                foreach (var groupedSettings in settingsToSessionSectionGroups)
                {
                    var letters = groupedSettings.Key.SectionLetters;

                    // The event guid is not needed for this check and is discarded.
                    var (graph, _) = await GetSectionGraphForValidation(validationContext, sessionGuid, letters);

                    // A null graph means either that no movement row exists or that the stored
                    // JSON could not be deserialized, because GetMovementFromDatabase returns null
                    // in both cases.
                    if (graph is null)
                    {
                        //No movement stored, that is not compatible with results.
                        var errorMessage = $"No movement is stored for session '{sessionGuid}', section '{letters}'. " +
                                           $"Please initialize movement data first for this section";

                        response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                        return (false, response);
                    }
                }

                // Reached only when every group has a stored movement. The count covers all DTOs
                // in the payload.
                response = responseCreator.CreateOkResponse($"{dtos.Count} results processed.");
                return (true, response);
            }
            catch (Exception exc)
            {
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Validates board results in three stages, each of which returns at its first failing step.
    /// First each DTO must pass Validate. Next each (SessionGuid, SectionLetters) group needs a
    /// stored movement in which every result's table and round exist and match; a mismatch answers
    /// DataIsOutOfSync. Last, each section/table/round/board may carry one result with
    /// ScoringDirection Both, or exactly one NorthSouth and one EastWest result, and all such
    /// violations are collected into one LogicalError. True means the results may be forwarded.
    /// </summary>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleNewBoardResults(ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                              IDataConnectorValidationContext validationContext,
                                                                                              string? sessionGuid,
                                                                                              TCommand command,
                                                                                              string jsonData
                                                                                              )
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleNewBoardResults)))
        {
            // Returned before the try block, so a refused caller does not release the gate.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleNewBoardResults)} timed out.");
            return (false, response);
        }

        try
        {
            // Initialized so the list is definitely assigned after the inner try.
            List<ResultDTO> dtos = new List<ResultDTO>();

            try
            {
                // A JSON null becomes an empty list and then takes the "No data" branch. Malformed
                // JSON throws and becomes an InternalError.
                dtos = JsonSerializer.Deserialize<List<ResultDTO>>(jsonData) ?? [];

                // Called before the empty and validity checks, so it also receives payloads that
                // are then rejected.
                Notify(command, dtos);

                if (!dtos.Any())
                {
                    //No data received from client. Error
                    response = responseCreator.CreateNoDataResponse("No data");
                    return (false, response);
                }

                // ToList ensures Validate runs only once per DTO.
                var invalidDtos = dtos.Where(dto => !dto.Validate()).ToList();

                if (invalidDtos.Any())
                {
                    // Joined with ';' and no space, unlike the "; " used for the movement and
                    // count messages later in this method.
                    var errorMessage = string.Join(';', invalidDtos.SelectMany(dto => dto.ValidationMessages));

                    response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                    return (false, response);
                }
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }

            try
            {
                // Refilled for each section group below, and cleared again before the board-count
                // checks.
                var errorMessages = new List<string>();

                // Groups by session and section so each stored movement is fetched and
                // deserialized only once.
                var resultToSessionSectionGroups = dtos.GroupBy(d => (d.SessionGuid, d.SectionLetters));

                foreach (var groupedResults in resultToSessionSectionGroups)
                {
                    var letters = groupedResults.Key.SectionLetters;

                    // Looks up the movement by this method's sessionGuid argument and the group's
                    // letters.
                    var (graph, _) = await GetSectionGraphForValidation(validationContext, sessionGuid, letters);

                    // Null covers both a missing movement row and stored JSON that would not
                    // deserialize.
                    if (graph is null)
                    {
                        //No movement stored, that is not compatible with results.
                        var errorMessage = $"No movement is stored for session '{sessionGuid}', section '{letters}'. " +
                                           $"Please initialize movement data first for this section";

                        response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                        return (false, response);
                    }

                    // Cleared per group, so messages from earlier groups that passed are not
                    // carried into the response for a later failing group.
                    errorMessages = new List<string>();

                    // Collects the outcome over the whole group, so every result's messages are
                    // gathered before the group is judged.
                    bool isValid = true;

                    foreach (var result in groupedResults)
                    {
                        // Finds the round for the result's table and round number in the section
                        // graph, then compares the result against that round.
                        var tupleOfIsValidAndMessages = CheckMovementData(graph, result);

                        // Messages are kept even when a result is valid, so a failing group's
                        // response also includes notes from its valid results.
                        errorMessages.AddRange(tupleOfIsValidAndMessages.messages);

                        if (!tupleOfIsValidAndMessages.isValid)
                        {
                            isValid = false;
                            continue;
                        }
                    }

                    // The first failing group ends the method, and later groups are not checked.
                    if (!isValid)
                    {
                        var errorMessage = string.Join("; ", errorMessages);

                        response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                        return (false, response);
                    }
                }

                //Check if more than 1 result per section/round/table - that is not allowed!

                errorMessages = [];

                // The key covers session, section, table, round and board, so each group holds
                // every result given for one board played at one table in one round.
                var resultsGroupedBySessionAndBoard = dtos.GroupBy(dto => (dto.SessionGuid,
                                                                           dto.SectionLetters,
                                                                           dto.TableNumber,
                                                                           dto.RoundNumber,
                                                                           dto.BoardNumber
                                                                                                  ));

                foreach (var resultsGroup in resultsGroupedBySessionAndBoard)
                {
                    // GroupBy never produces empty groups, so the count here is at least 1.
                    switch (resultsGroup.Count())
                    {
                        case 1:

                            //One result in group is OK if scoring direction is "both"
                            var onlyResult = resultsGroup.Single();

                            // The DTO holds the direction as an int, so the enum is cast before
                            // comparing. A single result is accepted only when it scores both
                            // directions.
                            if (onlyResult.ScoringDirection != (int)ScoringDirection.Both)
                            {
                                // The result is formatted with its own ToString, and the message
                                // names the required value through the enum cast.
                                errorMessages.Add($"Invalid scoringdirection ({onlyResult.ScoringDirection}) for {onlyResult} " +
                                                  $"as there is only one result. When one result is passed it must be marked by " +
                                                  $"{nameof(ResultDTO.ScoringDirection)}={(int)ScoringDirection.Both} " +
                                                  $"(NorthSouth and EastWest)");
                            }

                            break;
                        // Two results pass only when one is NorthSouth and the other is EastWest.
                        // Two NorthSouth results, for example, produce the message below.
                        case 2:

                            //Two results is the standard, but one must be NS and one must be EW!
                            if (resultsGroup.Any(el => el.ScoringDirection == (int)ScoringDirection.NorthSouth) &&
                                resultsGroup.Any(el => el.ScoringDirection == (int)ScoringDirection.EastWest)
                               )
                            {
                                //Nothing to do, as this is what we want! So do not add an errormessage!
                            }
                            else
                            {
                                // Unlike the other messages, this one does not name the board,
                                // round or table.
                                errorMessages.Add("Two result are passed for the same board in a round on a table, but one must have ScoringDirection NorthSouth (1) and the other must have ScoringDirection EatWest (2)");
                            }

                            break;
                        // Three or more results. For example, three results for board 5 of section
                        // A in round 2 at table 3 give "Too many results (3) for board A5 in round
                        // 2 on table 3".
                        default:
                            //Add an errormessage
                            errorMessages.Add($"Too many results ({resultsGroup.Count()}) for board {resultsGroup.Key.SectionLetters}{resultsGroup.Key.BoardNumber} " +
                                              $"in round {resultsGroup.Key.RoundNumber} on table {resultsGroup.Key.TableNumber}");
                            break;
                    }
                }

                // Every board group is checked before answering, so one response lists all count
                // violations.
                if (errorMessages.Any())
                {
                    var errorMessage = string.Join("; ", errorMessages);

                    response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                    return (false, response);
                }
                else
                {
                    // The count covers all results in the payload, not the number of boards.
                    response = responseCreator.CreateOkResponse($"{dtos.Count} results processed.");
                    return (true, response);
                }
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Follows the same path as HandleNewBoardResults up to the movement check, but it only
    /// requires that each call's table and round exist in the stored movement. There are no
    /// per-board count rules. Any group whose movement lacks a call's round answers
    /// DataIsOutOfSync, and true means the calls may be forwarded.
    /// </summary>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleNewTdCallStatusUpdates(ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                                     IDataConnectorValidationContext validationContext,
                                                                                                     string? sessionGuid,
                                                                                                     TCommand command,
                                                                                                     string jsonData)
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleNewTdCallStatusUpdates)))
        {
            // Returned before the try block, so ReleaseServerAccess is not called.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleNewTdCallStatusUpdates)} timed out.");
            return (false, response);
        }

        try
        {
            // Initialized so it is definitely assigned after the inner try.
            List<TdCallDTO> dtos = new List<TdCallDTO>();

            try
            {
                // A JSON null becomes an empty list and then takes the "No data" branch. Malformed
                // JSON throws and is answered as an InternalError.
                dtos = JsonSerializer.Deserialize<List<TdCallDTO>>(jsonData) ?? [];

                // Runs before validation, so it also sees rejected payloads.
                Notify(command, dtos);

                if (!dtos.Any())
                {
                    //No data received from client. Error
                    response = responseCreator.CreateNoDataResponse("No data");
                    return (false, response);
                }

                // ToList keeps Validate to one call per DTO.
                var invalidDtos = dtos.Where(dto => !dto.Validate()).ToList();

                if (invalidDtos.Any())
                {
                    // Joined with ';' and no space.
                    var errorMessage = string.Join(';', invalidDtos.SelectMany(dto => dto.ValidationMessages));

                    response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                    return (false, response);
                }
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }

            try
            {
                // Replaced for each section group, so only the failing group's messages are
                // reported.
                var errorMessages = new List<string>();

                // One movement lookup for each distinct session and section pair.
                var tdcallsToSessionSectionGroups = dtos.GroupBy(d => (d.SessionGuid, d.SectionLetters));

                foreach (var groupedTdCalls in tdcallsToSessionSectionGroups)
                {
                    var letters = groupedTdCalls.Key.SectionLetters;

                    // Uses this method's sessionGuid argument with each group's letters.
                    var (graph, _) = await GetSectionGraphForValidation(validationContext, sessionGuid, letters);

                    // Null covers both a missing movement row and stored JSON that would not
                    // deserialize.
                    if (graph is null)
                    {
                        //No movement stored, that is not compatible with results.
                        var errorMessage = $"No movement is stored for session '{sessionGuid}', section '{letters}'. " +
                                           $"Please initialize movement data first for this section";

                        response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                        return (false, response);
                    }

                    // Cleared per group, like the result check above.
                    errorMessages = new List<string>();

                    // Stays true only if every call in the group is found in the movement.
                    bool isValid = true;

                    foreach (var tdCall in groupedTdCalls)
                    {
                        // This overload returns false with one message when no round exists for
                        // the call's table and round number, and true with no messages otherwise.
                        var tupleOfIsValidAndMessages = CheckMovementData(graph, tdCall);

                        errorMessages.AddRange(tupleOfIsValidAndMessages.messages);

                        if (!tupleOfIsValidAndMessages.isValid)
                        {
                            isValid = false;
                            continue;
                        }
                    }

                    // The first failing group ends the method with DataIsOutOfSync.
                    if (!isValid)
                    {
                        var errorMessage = string.Join("; ", errorMessages);

                        response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                        return (false, response);
                    }
                }

                // Every group has passed, so the calls may be forwarded. The count covers all
                // DTOs.
                response = responseCreator.CreateOkResponse($"{dtos.Count} results processed.");
                return (true, response);
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Checks hand records the same way other payloads are checked against the movement, with these
    /// differences: a deserialization failure becomes CreateErrorResponse(exc) without logging, an
    /// empty payload answers EmptyData, a missing movement answers DataIsOutOfSync, and the
    /// per-record comparison is delegated to DtoHelper.CompareHandrecordAgaintsSection. True means
    /// the records may be forwarded.
    /// </summary>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleNewHandrecords(ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                             IDataConnectorValidationContext validationContext,
                                                                                             string? sessionGuid,
                                                                                             TCommand command,
                                                                                             string jsonData
                                                                                            )
    {
        // Declared before the gate so the list is assigned on every path that reaches the
        // validation below.
        List<HandrecordDTO> dtos = new List<HandrecordDTO>();
        // Satisfies the new() constraint on TResponse. Every return path replaces it with a
        // response from the ResponseCreator.
        TResponse response = new();

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleNewHandrecords)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleNewHandrecords)} timed out.");
            return (false, response);
        }

        // The finally releases the gate on every path after access was granted.
        try
        {
            try
            {
                // A JSON null becomes an empty list and is then reported as empty data.
                dtos = JsonSerializer.Deserialize<List<HandrecordDTO>>(jsonData) ?? [];

                Notify(command, dtos);
            }
            catch (Exception exc)
            {
                // The exception itself goes to the ResponseCreator, and it is not logged here.
                response = responseCreator.CreateErrorResponse(exc);
                return (false, response);
            }

            // Empty payloads answer EmptyData, where results and call updates answer NoData.
            if (dtos is null || !dtos.Any())
            {
                response = responseCreator.CreateErrorResponse(ErrorType.EmptyData, "Empty Data received.");
                return (false, response);
            }

            //Validate
            var invalidDtos = dtos.Where(dto => !dto.Validate()).ToList();

            // Validate runs outside any inner try, so an exception thrown by it leaves this method
            // directly. The finally still releases the gate.
            if (invalidDtos.Any())
            {
                // Messages are joined with ';' and no space.
                var errorMessage = string.Join(';', invalidDtos.SelectMany(dto => dto.ValidationMessages));

                response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

                return (false, response);
            }

            try
            {
                // Groups records by session and section so each movement is read once.
                var handrecordsToSessionSectionGroups = dtos.GroupBy(d => (d.SessionGuid, d.SectionLetters));

                foreach (var groupedHandrecord in handrecordsToSessionSectionGroups)
                {
                    var letters = groupedHandrecord.Key.SectionLetters;

                    // Uses this method's sessionGuid argument with each group's letters.
                    var (graph, _) = await GetSectionGraphForValidation(validationContext, sessionGuid, letters);

                    // Unlike the result and call handlers, a missing movement for hand records
                    // answers DataIsOutOfSync rather than LogicalError.
                    if (graph is null)
                    {
                        //No movement stored, that is not compatible with results.
                        var errorMessage = $"No movement is stored for handrecords with '{sessionGuid}', section '{letters}'. " +
                                           $"Please initialize movement data first for this section";

                        response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                        return (false, response);
                    }

                    // A fresh list for each group, so only the failing group's messages are
                    // returned.
                    var errorMessages = new List<string>();

                    //Most likely you have 1 handrecord
                    bool isValid = true;

                    foreach (var handrecord in groupedHandrecord)
                    {
                        // DtoHelper decides whether the hand record fits the section. Messages are
                        // kept even from records that are valid.
                        var tupleOfIsValidAndMessages = CheckMovementData(graph, handrecord);

                        errorMessages.AddRange(tupleOfIsValidAndMessages.messages);

                        if (!tupleOfIsValidAndMessages.isValid)
                        {
                            isValid = false;
                            continue;
                        }
                    }

                    // The first failing group ends the method.
                    if (!isValid)
                    {
                        var errorMessage = string.Join("; ", errorMessages);

                        response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                        return (false, response);
                    }
                }

                // Every group has passed, so the records may be forwarded.
                response = responseCreator.CreateOkResponse($"{dtos.Count} handrecords processed.");
                return (true, response);
            }
            catch (Exception exc)
            {
                // Logs the exception, then passes it to the ResponseCreator.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(exc);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Checks and stores player data without consulting any movement. It requires a non-empty
    /// payload that passes ValidatePlayerData, then writes the data per session through
    /// StorePlayerDataForFutureValidation. Unlike the other handlers it does not call Notify. True
    /// is returned only after every session's data has been stored.
    /// </summary>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleNewPlayerData(ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                            IDataConnectorValidationContext validationContext,
                                                                                            string? sessionGuid,
                                                                                            TCommand command,
                                                                                            string jsonData,
                                                                                            string clubId
                                                                                           )
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleNewPlayerData)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleNewPlayerData)} timed out.");
            return (false, response);
        }

        try
        {
            // Left unassigned. The compiler accepts the later reads because the catch block always
            // returns.
            List<PlayerDataDTO> dtos;

            try
            {
                // A JSON null becomes an empty list and is then reported as EmptyData.
                dtos = JsonSerializer.Deserialize<List<PlayerDataDTO>>(jsonData) ?? [];

                if (!dtos.Any())
                {
                    response = responseCreator.CreateErrorResponse(ErrorType.EmptyData, "Empty data passed.");
                    return (false, response);
                }
            }
            catch (Exception exc)
            {
                // Deserialization failures are passed to the ResponseCreator as the exception and
                // are not logged.
                response = responseCreator.CreateErrorResponse(exc);
                return (false, response);
            }

            (bool validationSuccessful, TResponse? possibleResponse) = ValidatePlayerData(responseCreator, dtos);

            // possibleResponse already holds the LogicalError listing the invalid DTOs.
            if (!validationSuccessful)
            {
                return (false, possibleResponse);
            }

            try
            {
                // Throws InvalidOperationException when a session's data cannot be stored.
                // Sessions stored before the failing one stay stored.
                await StorePlayerDataForFutureValidation(validationContext, dtos, clubId);

                response = responseCreator.CreateOkResponse($"{dtos.Count} player data items processed.");
                return (true, response);
            }
            catch (Exception exc)
            {
                // The storage exception becomes the error response.
                response = responseCreator.CreateErrorResponse(exc);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Validates participations in three stages and returns at the first failure. First each DTO
    /// must pass Validate, with allowBothPlayerNumberAndName passed through. Next each
    /// (SessionGuid, SectionLetters) group must match its stored movement. Last, every
    /// participation that names both a session and a player number must refer to a player number
    /// stored for that session. It takes no gate itself; HandleNewParticipations holds the gate
    /// while calling it. A null response means success.
    /// </summary>
    protected async Task<(bool success, TResponse? possibleResponse)> ValidateParticipations(bool allowBothPlayerNumberAndName,
                                                                                        IEnumerable<ParticipationDTO> participations,
                                                                                        ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                        IDataConnectorValidationContext validationContext,
                                                                                        [CallerMemberName] string caller = "")
    {
        TResponse response;

        // ToList makes Validate run once per DTO. The participations sequence itself is enumerated
        // several times in this method, which is why HandleNewParticipations passes a List.
        var invalidDtos
            = participations
                .Where(dto => !dto.Validate(allowBothPlayerNumberAndName))
                .ToList();

        if (invalidDtos.Any())
        {
            // Each invalid participation is reported as "(session playernumber lastname):
            // messages", and the entries are joined with "; ".
            var dtoDetails = invalidDtos
                .Select(dto => $"({dto.SessionGuid} {dto.PlayerNumber} {dto.LastName}): {string.Join(", ", dto.ValidationMessages)}");
            var errorMessage = string.Join("; ", dtoDetails);

            response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

            return (false, response);
        }

        try
        {
            // Unlike the other handlers, the movement lookup below uses each group's own
            // SessionGuid rather than a session argument.
            var participationsToSessionSectionGroups = participations.GroupBy(d => (d.SessionGuid, d.SectionLetters));

            foreach (var groupedParticipation in participationsToSessionSectionGroups)
            {
                var sessionGuid = groupedParticipation.Key.SessionGuid;
                var letters = groupedParticipation.Key.SectionLetters;

                // Null covers both a missing movement row and stored JSON that would not
                // deserialize.
                var (graph, _) = await GetSectionGraphForValidation(validationContext, sessionGuid, letters);

                if (graph is null)
                {
                    //No movement stored, that is not compatible with results.
                    var errorMessage = $"No movement is stored for participations with '{sessionGuid}', section '{letters}'. " +
                                       $"Please initialize movement data first for this section";

                    response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                    return (false, response);
                }

                // The whole group is compared with the section in one call rather than item by
                // item.
                var (isValid, errorMessages) = CheckMovementData(graph, groupedParticipation);

                if (!isValid)
                {
                    var errorMessage = string.Join("; ", errorMessages);

                    response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                    return (false, response);
                }
            }
        }
        catch (Exception exc)
        {
            // Logs the exception and returns its message as an InternalError.
            DataConnectorServerLogger.LogError(exc, LoggingSource);
            response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
            return (false, response);
        }

        try
        {
            // Collects the unknown players across all sessions, so one response lists them all.
            var unknownPlayers = new List<ParticipationDTO>();

            //Optimalisation: we could do this in one query using Contains, keep groups per sessionGuid
            var participantsBySession = participations.GroupBy(d => d.SessionGuid).ToList();

            // Player numbers are read once per distinct session.
            foreach (var participantGroup in participantsBySession)
            {
                // Keyed by player number, which is what the ContainsKey check below relies on.
                var playerNumbers = await GetSessionPlayerNumbersFromDatabase(validationContext, participantGroup.Key);

                foreach (var participant in participantGroup.Where(d => !string.IsNullOrWhiteSpace(d.SessionGuid)
                                                        && !string.IsNullOrWhiteSpace(d.PlayerNumber)))
                {
                    // Participations with a blank session or player number were filtered out just
                    // above, so participations identified only by name skip this check.
                    if (!playerNumbers.ContainsKey(participant.PlayerNumber))
                    {
                        unknownPlayers.Add(participant);
                    }
                }
            }

            if (unknownPlayers.Any())
            {
                // Each unknown player appears as "(session number) on table" followed by section
                // letters, table number, a dash and the direction description, for example "(s1
                // 123) on table A3-" plus that description.
                var errorMessage = "The following playernumbers are unknown: " + string.Join("; ",
                    unknownPlayers.Select(p => $"({p.SessionGuid} {p.PlayerNumber}) " +
                                               $"on table {p.SectionLetters}{p.TableNumber}-{DtoHelper.GetTableDirectionDescription(p.Direction)}"));

                response = responseCreator.CreateErrorResponse(ErrorType.UnknownPlayer, errorMessage);

                return (false, response);
            }
        }
        catch (Exception exc)
        {
            // Exceptions from the player lookup are not logged here, and their message is returned
            // as an InternalError.
            response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
            return (false, response);
        }

        // No response on success, so the caller builds its own OK response.
        return (true, null);
    }

    /// <summary>
    /// Validate PlayerDataDTOs
    /// </summary>
    /// <param name="responseCreator"></param>
    /// <param name="playerData"></param>
    /// <returns></returns>
    protected static (bool validationSuccessful, TResponse? possibleResponse) ValidatePlayerData(
        ResponseCreator<TCommand, TResponse> responseCreator, List<PlayerDataDTO> playerData)
    {
        // Validate is called on each DTO so that all failures are collected before answering.
        var invalidDtos = new List<PlayerDataDTO>();

        foreach (var dto in playerData)
        {
            if (!dto.Validate())
            {
                invalidDtos.Add(dto);
            }
        }

        // Each invalid entry is formatted as "(session playernumber lastname): messages", and the
        // entries are joined with "; ".
        if (invalidDtos.Any())
        {
            var dtoDetails = invalidDtos
                .Select(dto => $"({dto.SessionGuid} {dto.PlayerNumber} {dto.LastName}): {string.Join(", ", dto.ValidationMessages)}");
            var errorMessage = string.Join("; ", dtoDetails);

            var response = responseCreator.CreateErrorResponse(ErrorType.LogicalError, errorMessage);

            return (false, response);
        }

        // A null response signals success, and the caller builds the OK response.
        return (true, null);
    }

    /// <summary>
    /// Store PlayerData in DataContext for validation purposes.
    /// </summary>
    /// <param name="validationContext"></param>
    /// <param name="playerData"></param>
    /// <param name="clubId"></param>
    protected async Task StorePlayerDataForFutureValidation(IDataConnectorValidationContext validationContext, List<PlayerDataDTO> playerData, string clubId)
    {
        //Optimalisation: we could do this in one query using Contains, keep groups per sessionGuid
        var playerDataBySession = playerData.GroupBy(d => d.SessionGuid);

        // Stores data one session at a time. When a later session fails, sessions already stored
        // are not rolled back.
        foreach (var playerDataGroup in playerDataBySession)
        {
            // Within a session, entities are made distinct by player number and session guid. For
            // duplicates, DistinctBy keeps the first occurrence.
            var entities = CreatePlayerDataEntities(playerDataGroup, clubId);

            // A false result from the context is treated as a storage failure: it is logged as a
            // record and then thrown.
            if (!await validationContext.AddOrUpdatePlayerData(playerDataGroup.Key, entities))
            {
                var message = "Storage of player validation data for session '" + playerDataGroup.Key + "' was unsuccessful.";
                // No command applies here, so the record carries the default value of TCommand and
                // an empty data type.
                DataConnectorLogCreator<TCommand>.DataConnectorLogRecord entry = new(logLevel: DataConnectorLogLevel.Error,
                                                                                     loggingSource: LoggingSource,
                                                                                     command: default,
                                                                                     dataType: "",
                                                                                     message: message,
                                                                                     exception: null);
                DataConnectorServerLogger.LogRecord(entry);
                // Thrown so that HandleNewPlayerData turns the failure into an error response.
                throw new InvalidOperationException(message);
            }
        }
    }

    /// <summary>
    /// Handles new participations.
    /// </summary>
    /// <param name="allowBothPlayerNumberAndName"></param>
    /// <param name="responseCreator"></param>
    /// <param name="validationContext"></param>
    /// <param name="sessionGuid"></param>
    /// <param name="command"></param>
    /// <param name="jsonData"></param>
    /// <returns></returns>
    protected async Task<(bool forwardToQueue, TResponse? response)> HandleNewParticipations(bool allowBothPlayerNumberAndName,
                                                                                                ResponseCreator<TCommand, TResponse> responseCreator,
                                                                                                IDataConnectorValidationContext validationContext,
                                                                                                string? sessionGuid,
                                                                                                TCommand command,
                                                                                                string jsonData
                                                                                               )
    {
        // Assigned on every path before it is returned.
        TResponse response;
        
        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleNewParticipations)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleNewParticipations)} timed out.");
            return (false, response);
        }

        try
        {
            // Initialized so the list is definitely assigned after the inner try.
            List<ParticipationDTO> dtos = new List<ParticipationDTO>();

            try
            {
                // A JSON null becomes an empty list and is then reported as EmptyData.
                dtos = JsonSerializer.Deserialize<List<ParticipationDTO>>(jsonData) ?? [];

                // Called before the empty check, so it may receive an empty list.
                Notify(command, dtos);
            }
            catch (Exception exc)
            {
                // The deserialization failure is not logged, and its message is returned as an
                // InternalError.
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);

                return (false, response);
            }

            // Empty payloads are rejected before any database lookups are made.
            if (dtos is null || !dtos.Any())
            {
                response = responseCreator.CreateErrorResponse(ErrorType.EmptyData, "Empty data.");
                return (false, response);
            }

            (bool success, TResponse? possibleResponse) = await ValidateParticipations(allowBothPlayerNumberAndName, dtos, responseCreator, validationContext);
            // possibleResponse already carries the error built by ValidateParticipations.
            if (!success)
            {
                return (false, possibleResponse);
            }

            // All three validation stages passed, so the participations may be forwarded.
            response = responseCreator.CreateOkResponse($"{dtos.Count} participations processed.");
            return (true, response);
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Returns the stored movement of one section as JSON. The section is chosen by the Letters of
    /// the deserialized SectionDTO together with this method's sessionGuid argument. A missing or
    /// unreadable movement answers DataIsOutOfSync, and a missing or invalid payload answers
    /// EmptyData or InternalError.
    /// </summary>
    protected async Task<(bool succeeded, TResponse? response)> HandleGetMovementRequest(ResponseCreator<TCommand, TResponse> responseCreator, IDataConnectorValidationContext validationContext, string? sessionGuid, TCommand command, string jsonData)
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleGetMovementRequest)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleGetMovementRequest)} timed out.");
            return (false, response);
        }

        try
        {

            SectionDTO? dto;

            try
            {
                dto = JsonSerializer.Deserialize<SectionDTO>(jsonData);

                // Called before the null check, so Notify can receive null.
                Notify(command, dto);

                // A JSON literal null deserializes to a null DTO.
                if (dto == null)
                {
                    response = responseCreator.CreateErrorResponse(ErrorType.EmptyData, "Empty data.");
                    return (false, response);
                }
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);

                return (false, response);
            }

            try
            {
                // Only the letters of the request DTO are used. The session comes from the method
                // argument.
                var letters = dto.Letters;

                // Returns a null section both when no row exists and when the stored JSON fails to
                // deserialize.
                var movementData = await GetMovementFromDatabase(validationContext, sessionGuid, letters);

                //Note! No movement is an error during a session. Initializing a session is first done on the server! Or at least,
                //      the quetables may be empty, but the session and movement should have been processed.
                if (movementData.data is null)
                {
                    //No movement stored, that is not compatible with results.
                    var errorMessage = $"No movement is stored for session '{sessionGuid}', section '{letters}'. " +
                                       $"Please initialize movement data first for this section";

                    response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                    return (false, response);
                }

                // The section is serialized again from the deserialized SectionDTO, so fields of
                // the stored JSON that SectionDTO does not map are not returned.
                response = responseCreator.CreateQueueDataResponse(0, JsonSerializer.Serialize(movementData.data));
                return (true, response);
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Returns every stored section of the given session as one JSON array. There is no payload to
    /// deserialize and Notify is not called. An empty result answers DataIsOutOfSync.
    /// </summary>
    protected async Task<(bool succeeded, TResponse? response)> HandleGetSessionRequest(ResponseCreator<TCommand, TResponse> responseCreator, IDataConnectorValidationContext validationContext, string? sessionGuid, TCommand command)
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleGetSessionRequest)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleGetSessionRequest)} timed out.");
            return (false, response);
        }

        try
        {
            try
            {
                // Returns an empty list both when nothing is stored and when any stored section
                // fails to deserialize, so both cases end in the message below.
                var movementData = await GetMovementsFromDatabase(validationContext, sessionGuid);

                if (!movementData.Any())
                {
                    //No movement stored, that is not compatible with results.
                    var errorMessage = "No movements are stored for session '" + sessionGuid + "." +
                                       " Please initialize movement data first for this session";

                    response = responseCreator.CreateErrorResponse(ErrorType.DataIsOutOfSync, errorMessage);

                    return (false, response);
                }

                // Serializes the list of deserialized sections, so the client receives them as one
                // JSON array.
                response = responseCreator.CreateQueueDataResponse(0, JsonSerializer.Serialize(movementData));

                return (true, response);
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);
                return (false, response);
            }
        }
        finally
        {
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Looks up one player by the session guid and player number of a PlayerDataDTO payload. A null
    /// payload answers EmptyData, a missing key answers an ArgumentNullException response, no match
    /// answers NoData, and true comes with the matching players as JSON.
    /// </summary>
    protected async Task<(bool succeeded, TResponse? response)> HandleGetPlayerRequest(ResponseCreator<TCommand, TResponse> responseCreator, IDataConnectorValidationContext validationContext, TCommand command, string jsonData)
    {
        // Assigned on every path before it is returned.
        TResponse response;

        //Wait for access to the movementservices (queue is empty, movementdata is available on SQL-server). No serviceinitialisation is in progress.
        if (!await GetServerAccessAsync(caller: nameof(HandleGetPlayerRequest)))
        {
            // Returned before the try block, so the gate is not released.
            response = responseCreator.CreateTimeOutResponse($"{nameof(HandleGetPlayerRequest)} timed out.");
            return (false, response);
        }

        try
        {
            // Declared outside the inner try so the values remain available for the checks after
            // it. The catch block returns, so they are assigned whenever those checks run.
            PlayerDataDTO? dto;
            string? sessionGuid;
            string? playerNumber;

            try
            {
                dto = JsonSerializer.Deserialize<PlayerDataDTO>(jsonData);

                // Called before the null check, so it can receive null.
                Notify(command, dto);

                if (dto == null)
                {
                    response = responseCreator.CreateErrorResponse(ErrorType.EmptyData, "Empty data.");
                    return (false, response);
                }

                sessionGuid = dto.SessionGuid;
                playerNumber = dto.PlayerNumber;
            }
            catch (Exception exc)
            {
                // Logs the exception and returns its message as an InternalError.
                DataConnectorServerLogger.LogError(exc, LoggingSource);
                response = responseCreator.CreateErrorResponse(ErrorType.InternalError, exc.Message);

                return (false, response);
            }

            // When the session is set but the player number is empty, the response carries an
            // ArgumentNullException named "playerNumber". When the session is empty, the name is
            // "sessionGuid", whatever the player number holds.
            if (sessionGuid.IsNullOrEmpty() || playerNumber.IsNullOrEmpty())
            {
                response = responseCreator
                           .CreateErrorResponse(
                            new ArgumentNullException(sessionGuid.IsNullOrEmpty()
                                ? nameof(sessionGuid)
                                : nameof(playerNumber))
                                               );
                return (false, response);
            }

            try
            {
                // Several players can come back, and all of them are returned.
                var playersFound = await validationContext.GetPlayer(sessionGuid, playerNumber);

                if (!playersFound.Any())
                {
                    // An empty result answers NoData naming the session and player, for example
                    // "No player s1-123 found".
                    response = responseCreator.CreateNoDataResponse($"No player {sessionGuid}-{playerNumber} found");
                    return (false, response);
                }

                // Serializes the whole collection of players found.
                response = responseCreator.CreateQueueDataResponse(-1, JsonSerializer.Serialize(playersFound));
                return (true, response);
            }
            catch (Exception exc)
            {
                // Lookup exceptions are not logged, and the exception is passed to the
                // ResponseCreator.
                response = responseCreator.CreateErrorResponse(exc);
                return (false, response);
            }
        }
        finally
        {
            // Releases the gate on every path after access was granted.
            ReleaseServerAccess();
        }
    }

    /// <summary>
    /// Converts the update DTO to a SectionDTO, then builds the entity through the SectionDTO
    /// overload.
    /// </summary>
    protected Entities.MovementData CreateMovementEntity(DateTime now,
                                                         SectionUpdateDTO updatedSection,
                                                         string eventGuid,
                                                         string clubId
                                                        )
    {
        var section = SectionDTO.CreateFromSectionUpdateDTO(updatedSection);

        return CreateMovementEntity(now, section, eventGuid, clubId);
    }

    /// <summary>
    /// Data holds the whole SectionDTO serialized as JSON, which is what GetMovementFromDatabase
    /// later deserializes. TimeCreated and TimeUpdated both take the caller's now value, so a new
    /// entity has equal times.
    /// </summary>
    protected Entities.MovementData CreateMovementEntity(DateTime now,
                                                         SectionDTO section,
                                                         string eventGuid,
                                                         string clubId
                                                        )
    {
        return new Entities.MovementData
        {
            ClubId = clubId,
            EventGuid = eventGuid,
            ScoringGroupId = section.ScoringGroupNumber,
            SessionGuid = section.SessionGuid,
            SectionLetters = section.Letters,
            Data = JsonSerializer.Serialize(section),
            TimeCreated = now,
            TimeUpdated = now
        };
    }

    /// <summary>
    /// Reports a failure of request/response tracing once per run.
    /// </summary>
    /// <param name="ex"></param>
    /// <param name="source"></param>
    protected static void ReportRequestLoggingFailure(Exception ex, [CallerMemberName] string source = "")
    {
        // Every call after the first returns here without logging anything.
        if (_requestLoggingFailureReported)
        {
            return;
        }

        // Set before logging, so even when logging throws, no second report is attempted.
        _requestLoggingFailureReported = true;

        // Any failure of the error logger is swallowed, so reporting a tracing failure never
        // throws into the caller.
        try
        {
            CompositeErrorLogger.Error($"Request/response tracing has stopped: {source} failed. This will not " +
                                       $"be reported again this run. {BellaLin.Framework.Net5.Extensions.ExceptionExtensions.CreateFullErrorMessage(ex)}");
        }
        catch
        {
            //ignore again
        }
    }

    /// <summary>
    /// Sets the colours, writes the line and resets the colours under one lock, so the console is
    /// left with its default colours after each message.
    /// </summary>
    protected static void WriteToConsole(string message, ConsoleColor background, ConsoleColor foreground)
    {
        lock (_consoleLock)
        {
            Console.BackgroundColor = background;
            Console.ForegroundColor = foreground;
            Console.WriteLine(message);
            Console.ResetColor();
        }
    }

    protected static string DescribeForConsole<T>(string sender, TCommand command, T parameter)
    {
        // request.Data for these commands is dozens of KB of JSON
        string body;
        // The string case must come before IEnumerable, because a string is itself an IEnumerable
        // of chars and would otherwise be printed as characters joined with "; ".
        switch (parameter)
        {
            case string s:
                body = s;
                break;
            // Each element is formatted with its own ToString. For a list of DTOs, the body is
            // therefore their ToString results separated by "; ".
            case System.Collections.IEnumerable enumerable:
                body = string.Join("; ", enumerable.Cast<object>());
                break;
            // A null parameter gives an empty body.
            default:
                body = parameter?.ToString() ?? string.Empty;
                break;
        }

        // Line breaks are dropped and the pieces are rejoined with single spaces, so a multi-line
        // JSON body becomes one console line.
        body = string.Join(" ", body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Long bodies are cut. A 400-character body, for example, becomes its first 150 characters
        // plus "...", 153 characters in all.
        if (body.Length > 150)
        {
            body = body[..150] + "...";
        }

        // Uses local time in the long time format of the current culture.
        var prefix = $"{sender} @{DateTime.Now.ToLongTimeString()}: {command}";
        // An empty body ends the line with a period; otherwise the body follows " - ".
        return body.Length == 0 ? prefix + "." : prefix + " - " + body;
    }

    /// <summary>
    /// Returns false with one message when the section has no round for the result's table and
    /// round. Otherwise DtoHelper compares the result with that round and returns its verdict and
    /// messages.
    /// </summary>
    protected (bool isValid, List<string> messages) CheckMovementData(SectionDTO section, ResultDTO result)
    {
        var messages = new List<string>();

        //Execute round-table-checks
        var round = DtoHelper.GetRoundOnTable(section, result);

        // A missing round means the stored movement and the incoming data disagree about that
        // table and round.
        if (round is null)
        {
            messages.Add($"No round data found for session '{result.SessionGuid}', " +
                         $"section '{result.SectionLetters}', " +
                         $"table {result.TableNumber} " +
                         $"round {result.RoundNumber} " +
                         $"It seems that the movements for BCS and the scoring program are out of sync.");
            return (false, messages);
        }

        // The comparison's messages are passed on as they are, even when the result is valid.
        return DtoHelper.CompareResultAgaintsRound(round, result);
    }

    /// <summary>
    /// Only checks that the call's table has the given round in the section, and nothing further is
    /// compared.
    /// </summary>
    protected (bool isValid, List<string> messages) CheckMovementData(SectionDTO section, TdCallDTO tdCall)
    {
        var messages = new List<string>();

        //Execute round-table-checks
        var round = DtoHelper.GetRoundOnTable(section, tdCall);

        // Returns false with one message naming session, section, table and round.
        if (round is null)
        {
            messages.Add($"No round data found for session '{tdCall.SessionGuid}', " +
                         $"section '{tdCall.SectionLetters}', " +
                         $"table {tdCall.TableNumber} " +
                         $"round {tdCall.RoundNumber} " +
                         $"It seems that the movements for BCS and the scoring program are out of sync.");
            return (false, messages);
        }

        // The round exists, so the call is valid and has no messages.
        return (true, messages);
    }

    /// <summary>
    /// Delegates the whole comparison of hand record and section to DtoHelper.
    /// </summary>
    protected (bool isValid, List<string> messages) CheckMovementData(SectionDTO section, HandrecordDTO handrecord) => DtoHelper.CompareHandrecordAgaintsSection(section, handrecord);

    /// <summary>
    /// Checks all participations of one section in a single DtoHelper call.
    /// </summary>
    protected (bool isValid, List<string> messages) CheckMovementData(SectionDTO section, IEnumerable<ParticipationDTO> participations) => DtoHelper.CompareParticipationsAgaintsSection(section, participations);

    /// <summary>
    /// Converts the update DTO and validates it through the SectionDTO overload.
    /// </summary>
    protected async Task<(bool isValid, List<string> messages)> CheckMovementData(SectionUpdateDTO updatedSection)
    {
        return await CheckMovementData(SectionDTO.CreateFromSectionUpdateDTO(updatedSection));
    }

    /// <summary>
    /// Builds a DataConnectorMovement from the section and returns its validation errors. A Winners
    /// value of 1 maps to NumberOfWinners.One, and every other value, including 0, maps to Two. The
    /// rounds of all tables are flattened into one sequence.
    /// </summary>
    protected async Task<(bool isValid, List<string> messages)> CheckMovementData(SectionDTO newSection)
    {
        List<string> returnErrorMessages = [];

        //First check new format
        var dataConnectorMovement = new DataConnectorMovement(newSection.Letters,
                                                              newSection.SessionGuid,
                                                              newSection.Winners == 1 ? DataConnectorMovement.NumberOfWinners.One : DataConnectorMovement.NumberOfWinners.Two,
                                                              newSection.IsCombiSection,
                                                              newSection.Tables.SelectMany(t => t.Rounds));

        // An empty validation result means the movement is valid.
        var validationResults = dataConnectorMovement.Validate();

        // All errors go into a single message: "Invalid movement for section " plus the movement
        // name, a newline, and the error messages joined with ';'.
        if (validationResults.Any())
        {
            returnErrorMessages.Add("Invalid movement for section " + dataConnectorMovement.Name + Environment.NewLine +
                                    string.Join(";", validationResults.Select(err => err.ErrorMessage)));

            return (false, returnErrorMessages);
        }

        //All done without detecting errors, so return succes
        return (true, []);
    }

    /// <summary>
    /// Returns exactly what GetMovementFromDatabase returns. The handlers call it for their section
    /// checks.
    /// </summary>
    protected async Task<(SectionDTO? section, string? eventGuid)> GetSectionGraphForValidation(IDataConnectorValidationContext context, string sessionGuid, string sectionLetters)
    {
        return await GetMovementFromDatabase(context, sessionGuid, sectionLetters);        
    }

    /// <summary>
    /// Reads the stored row for one session and section and deserializes its Data into a
    /// SectionDTO. A missing row and unreadable JSON both return (null, null), so callers cannot
    /// tell them apart. A row whose Data is a JSON null gives a null section with the row's event
    /// guid.
    /// </summary>
    protected async Task<(SectionDTO? data, string? eventGuid)> GetMovementFromDatabase(IDataConnectorValidationContext context,
                                                                                        string sessionGuid,
                                                                                        string sectionLetters)
    {
        // Returns null when no row exists for this session and section.
        var resultFromSql = await context.GetMovementValidationData(sessionGuid, sectionLetters);

        if (resultFromSql is null)
        {
            return (null, null);    //Section was not found
        }

        try
        {
            var result = JsonSerializer.Deserialize<SectionDTO>(resultFromSql.Data);
            return (result, resultFromSql.EventGuid);
        }
        catch (Exception exc)
        {
            // The deserialization error is logged, and the section is then treated as absent.
            DataConnectorServerLogger.LogError(exc, LoggingSource);
            return (null, null);    //Section had invalid data
        }
    }

    /// <summary>
    /// Deserializes every stored section of a session. A row whose Data is a JSON null becomes an
    /// empty SectionDTO. Any deserialization error discards the whole list and returns it empty.
    /// ToList runs inside the try, so the lazily evaluated Select throws where the catch can handle
    /// it.
    /// </summary>
    protected async Task<List<SectionDTO>> GetMovementsFromDatabase(IDataConnectorValidationContext validationContext, string? sessionGuid)
    {
        var result = await validationContext.GetMovementValidationData(sessionGuid);

        try
        {
            return result.Select(e => JsonSerializer.Deserialize<SectionDTO>(e.Data) ?? new SectionDTO()).ToList();
        }
        catch (Exception exc)
        {
            DataConnectorServerLogger.LogError(exc, LoggingSource);
            return [];
        }
    }

    /// <summary>
    /// The returned dictionary is keyed by player number, which ValidateParticipations relies on
    /// for its ContainsKey check.
    /// </summary>
    protected async Task<Dictionary<string, Entities.PlayerData>> GetSessionPlayerNumbersFromDatabase(IDataConnectorValidationContext context, string sessionGuid)
    {
        return await context.GetPlayerNumbers(sessionGuid);
    }
}
