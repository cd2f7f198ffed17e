/*
 * Turns calls from the BCS side into serialized Data Connector commands and hands each one to the
 * abstract SendDataAsync, which a subclass implements along with ConnectAsync and DisconnectAsync.
 * Send methods for player data, handrecords and TD calls split the input per session and stop at
 * the first response that is not ConnectionData. Results go through a gated queue instead: batches
 * that meet no connection stay queued for a retry, and refused batches move to a second queue that
 * TakeRefusedResults empties. Most poll methods store the last queue item id from a response, and
 * the matching Accept method sends that id back unless the caller passes one, so a poll normally
 * comes before its accept. All logging goes to a daily file that the static constructor sets up.
 */
using System.Collections.Concurrent;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using BellaLin.Framework.Net5;
using BellaLin.Framework.Net5.Extensions;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;
namespace BellaLin.Quavovio.DataConnectorClasses.Communication
{
    /// <summary>
    /// Abstract base for the BCS client. A subclass supplies the transport through SendDataAsync,
    /// ConnectAsync and DisconnectAsync, and this class builds every request and interprets every
    /// response on top of it.
    /// </summary>
    public abstract class BcsDataConnectorClientCommandManager : DataConnectorClientCommandManager<DataConnectorCommandsFromBCS>
    {
        /// <summary>
        /// Result batches not yet delivered, each holding the results of a single session. A batch
        /// leaves the queue only when its send returns ConnectionData or is refused. A
        /// no-connection reply leaves it at the head for the next drain.
        /// </summary>
        private readonly ConcurrentQueue<List<ResultDTO>> _unsentResults = new();

        // Batches the Data Connector refused, kept until they are taken by TakeRefusedResults.
        private readonly ConcurrentQueue<RefusedResultBatch> _refusedResults = new();
        /// <summary>
        /// Initial and maximum count of one, so only one SendUnsentResultsAsync drains the queue at
        /// a time. Without it, two callers could both peek the same head batch and send it twice.
        /// </summary>
        private readonly SemaphoreSlim _unsentResultsGate = new(1, 1);
        /// <summary>
        /// Static, so every instance writes to the same "BcsClientLogger" logger, whose file target
        /// the static constructor registers.
        /// </summary>
        public static readonly ILoggingService BcsClientLogger = LoggingProvider.GetLogger("BcsClientLogger");
        /// <summary>
        /// Last queue item ids seen by the poll methods, one per kind of data. They start at 0 and
        /// change only when a poll response carries an id above 0. The Accept methods send them
        /// back as their default acknowledgement.
        /// </summary>
        private int _lastInitDataQueueItemId = 0;
        private int _lastContinueDataQueueItemId = 0;
        private int _lastUpdateMovementDataQueueItemId = 0;
        private int _lastUpdateQuavovio2SettingsDataQueueItemId = 0;
        private int _lastUpdateQuavovio3SettingsDataQueueItemId = 0;
        private int _lastUpdateSectionDataQueueItemId = 0;
        private int _lastAddedSessionDataQueueItemId = 0;
        private int _lastTdCallQueueItemId = 0;
        private int _lastResultQueueItemId = 0;
        private int _lastParticipationQueueItemId = 0;
        private int _lastPlayerDataQueueItemId = 0;
        private int _lastHandrecordQueueItemId = 0;

        /// <summary>
        /// Runs once, before the type is first used, so the file target for BcsClientLogger exists
        /// before any instance logs. Files go to BCS.Net\Logs under the user's roaming application
        /// data folder.
        /// </summary>
        static BcsDataConnectorClientCommandManager()
        {
            string baseLogFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BCS.Net", "Logs");
            SetLoggingConfiguration("BcsClientLogger", baseLogFolder, includeDateTime: true);
        }

        public BcsDataConnectorClientCommandManager()
        {
        }

        /// <summary>
        /// Adds an NLog file target and a rule for loggerName to the current LogManager
        /// configuration instead of replacing it. Output goes to one file per logger per day, named
        /// "${logger}_${shortdate}.log", inside newPath. minLevel defaults to Debug. With the
        /// defaults, a line reads "longdate|LEVEL|message exception", and the level is padded to
        /// five characters.
        /// </summary>
        public static void SetLoggingConfiguration(string loggerName, string newPath, bool includeLevel = true, LogLevel? minLevel = null, bool includeDateTime = true)
        {
            var minLogLevel = minLevel ?? LogLevel.Debug;
            var config = LogManager.Configuration;
            var fileTarget = new FileTarget
            {
                Name = loggerName,
                KeepFileOpen = true,
                FileName = newPath + "/${logger}_${shortdate}.log",
                Layout = (includeDateTime ? "${longdate}|" : "") + (includeLevel ? "${level:uppercase=true:padding=-5}|" : "") + "${message} ${exception:format=ToString,StackTrace}"
            };
            // The rule routes only the named logger, at minLogLevel or above, to this file target.
            var rule = new LoggingRule(loggerName, minLogLevel, fileTarget);
            config.AddTarget("file", fileTarget);
            config.LoggingRules.Add(rule);
            LoggingProvider.LogFactory.Configuration = config;
        }

        /// <summary>
        /// Any publicly facing command results in a log
        /// </summary>
        /// <returns></returns>
        public override DataConnectorLoggingSource LoggingSource => DataConnectorLoggingSource.BellaLinClient;

        /// <summary>
        /// While monitoring is true, the management console will periodically pole the server to check if a shutdown request is given
        /// </summary>
        public bool IsMonitoring { get; set; }
        public bool IsDummy => false;
        
        /// <summary>
        /// Result of the last session init inquiry from the ScoringProgramm. To be sent to accept any of the init data by the BCS client
        /// </summary>
        public int LastInitDataQueueItemId => _lastInitDataQueueItemId;
        /// <summary>
        /// Result of the last Result inquiry from the ScoringProgramm. To be sent to accept any of the Result data by the BCS client
        /// </summary>
        public int LastResultQueueItemId => _lastResultQueueItemId;
        /// <summary>
        /// Result of the last Participation inquiry from the ScoringProgramm. To be sent to accept any of the Participation data by the BCS client
        /// </summary>
        public int LastParticipationQueueItemId => _lastParticipationQueueItemId;
        /// <summary>
        /// Result of the last Player Data inquiry from the ScoringProgramm. To be sent to accept any of the Player Data  by the BCS client
        /// </summary>
        public int LastPlayerDataQueueItemId => _lastPlayerDataQueueItemId;
        /// <summary>
        /// Result of the last Handrecord inquiry from the ScoringProgramm. To be sent to accept any of the Handrecords by the BCS client
        /// </summary>
        public int LastHandrecordQueueItemId => _lastHandrecordQueueItemId;
        /// <summary>
        /// Result of the last TD call inquiry from the ScoringProgramm. To be sent to accept any of the TD call data by the BCS client
        /// </summary>
        public int LastTdCallQueueItemId => _lastTdCallQueueItemId;

        /// <summary>
        /// Logs any error in CommandManager Client Actions
        /// </summary>
        /// <param name="ex"></param>
        protected override void LogError(Exception ex)
        {
            // Every error reported through the base class ends up in the BCS log file, with the
            // exception's details formatted by the layout.
            BcsClientLogger.Error(ex);
        }

        /// <summary>
        /// Empty, so calls that pass only a method name write nothing. Calls that pass extra
        /// name/value pairs use another overload, and this override does not affect them.
        /// </summary>
        protected override void LogMethodEntry(string entry)
        {
        }

        /// <summary>
        /// The subclass decides how the connection is opened and what the returned response
        /// reports.
        /// </summary>
        public abstract Task<BcsResponse> ConnectAsync();

        public abstract Task<BcsResponse> DisconnectAsync();


        /// <summary>
        /// Sends a packet to scoring program to see if a connection can be established. The returned ticks should be the same as the one that are sent.
        /// </summary>
        /// <returns></returns>
        public virtual async Task<BcsResponse> Ping()
        {
            // Logs nothing, because the single-argument LogMethodEntry override is empty.
            LogMethodEntry("Ping");
            try
            {
                // The current local time in ticks, as a string, serves as a token that the far
                // side is expected to echo back unchanged.
                var requestTicks = DateTime.Now.Ticks.ToString();
                // Passes true for ignoreMonitoringStatus, the same as the other connection-level
                // calls such as init polling and status updates.
                var response = await SendDataAsync(requestTicks, DataConnectorCommandsFromBCS.Ping, "", true);
                // A response other than ConnectionData, such as a transport failure, is returned
                // as it is without checking the token.
                if (response.DataType != DataConnectorResponseData.ConnectionData) return response;

                // The echo arrives as a JSON string. Any difference from the sent token turns the
                // reply into Failure/PingFailed, but the echoed data is still passed on for
                // diagnosis.
                var responseTicks = JsonSerializer.Deserialize<string>(response.SerializedData);
                var success = requestTicks == responseTicks;
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.Ping,
                    DataType = success ? DataConnectorResponseData.ConnectionData : DataConnectorResponseData.Failure,
                    ErrorType = success ? ErrorType.NoError : ErrorType.PingFailed,
                    SerializedData = response.SerializedData
                };
            }
            catch (Exception ex)
            {
                // Any exception, including malformed JSON in the echo, becomes an
                // UnhandledException response that carries the exception message.
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.Ping,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.UnhandledException,
                    SerializedData = JsonSerializer.Serialize(ex.Message)
                };
            }
        }

        /// <summary>
        /// Sends player data one session at a time. Empty input is rejected with ClientException
        /// before anything is sent.
        /// </summary>
        public async Task<BcsResponse> SendPlayerDataAsync(IEnumerable<PlayerDataDTO> dtos)
        {
            LogMethodEntry(nameof(SendPlayerDataAsync));
            if (!dtos.Any())
            {
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutPlayerData,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.ClientException,
                    SerializedData = JsonSerializer.Serialize("Empty data")
                };
            }

            //break down into list per session, to avoid data confusion due to concurrency
            var dtoLists = dtos.GroupBy(dto => dto.SessionGuid).ToList();
            // One request per session guid. For input from sessions A, A, B, two requests go out,
            // and the first carries two records. If a later group fails, the groups already sent
            // are not undone, and the failing response is returned.
            foreach (var dtoList in dtoLists)
            {
                var data = JsonSerializer.Serialize(dtoList.AsEnumerable());
                var response = await SendDataAsync(data, DataConnectorCommandsFromBCS.PutPlayerData, dtoList.Key, false);
                if (response.DataType != DataConnectorResponseData.ConnectionData) return response;
            }
            // The count in the message covers all input records, across every session.
            return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutPlayerData,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError,
                SerializedData = JsonSerializer.Serialize($"{dtos.Count()} player data records have been sent to the scoringprogram queue.")
            };
        }

        /// <summary>
        /// Does no empty check and no grouping: the whole sequence goes out as one
        /// PutParticipations request under the given sessionGuid.
        /// </summary>
        public Task<BcsResponse> SendParticipationsAsync(IEnumerable<ParticipationDTO> dtos, string sessionGuid)
        {
            LogMethodEntry(nameof(SendParticipationsAsync));

            var data = JsonSerializer.Serialize(dtos);
            return SendDataAsync(data, DataConnectorCommandsFromBCS.PutParticipations, sessionGuid, false);
        }

        /// <summary>
        /// Tries again to send results left over from earlier no-connection attempts, and returns
        /// the last drain response.
        /// </summary>
        public async Task<BcsResponse> RetrySendEnqueuedResults()
        {
            // The count adds up the results across all queued batches, not the number of batches.
            LogMethodEntry($"{nameof(RetrySendEnqueuedResults)}: {_unsentResults.SelectMany(c => c).Count()} unsent results");
            // An empty queue counts as success without contacting the Data Connector.
            if (!_unsentResults.Any()) return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                SessionGuid = string.Empty,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError,
                SerializedData = ""
            };

            // The drain holds the gate, so a retry running alongside SendResultsAsync waits and
            // does not send the same batch twice.
            var (lastResponse, resultsSent) = await SendUnsentResultsAsync();
            return lastResponse ?? new()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                SessionGuid = string.Empty,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError
            };
        }

        /// <summary>
        /// Results are never sent directly. They are deduplicated, queued per session and then sent
        /// by the shared drain, so results that could not be sent earlier go first.
        /// </summary>
        public async Task<BcsResponse> SendResultsAsync(IEnumerable<ResultDTO> dtos, string sessionGuid)
        {
            LogMethodEntry(nameof(SendResultsAsync));

            // Empty input is rejected with ClientException and the ResultSettingData data type,
            // without touching the queue.
            if (!dtos.Any())
            {
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                    SessionGuid = sessionGuid,
                    DataType = DataConnectorResponseData.ResultSettingData,
                    ErrorType = ErrorType.ClientException,
                    SerializedData = JsonSerializer.Serialize("No data")
                };
            }

            // Keeps only the last result per session, section letters, table, board, round and
            // scoring direction. Two entries for table 3, board 5, round 2 in the same direction
            // leave just the later one. The survivors are then grouped by session into one batch
            // each.
            var dtoLists = dtos
                .GroupBy(
                    dto => new { dto.SessionGuid, dto.SectionLetters, dto.TableNumber, dto.BoardNumber, dto.RoundNumber, dto.ScoringDirection })
                .Select(g => g.Last())
                .GroupBy(dto => dto.SessionGuid);
            // New batches go behind any still-unsent ones, so delivery keeps the order in which
            // results were queued.
            foreach (var dtoList in dtoLists) _unsentResults.Enqueue(dtoList.ToList());

            // The drain may also send batches queued by earlier calls, so resultsSent can be
            // larger than this call's input.
            var (response, resultsSent) = await SendUnsentResultsAsync();
            if (response == null)
            {
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                    SessionGuid = sessionGuid,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.ClientException
                };
            }
            // On a lost connection the results stay queued, and RetrySendEnqueuedResults or a
            // later SendResultsAsync will send them.
            if (response.ErrorType == ErrorType.NoConnection)
            {
                return response;
            }
            // A refusal is reported through the drain's last refused response. The refused batch
            // itself is kept for TakeRefusedResults.
            if (response.DataType != DataConnectorResponseData.ConnectionData)
            {
                return response;
            }
            // The success response does not set SessionGuid, and its count comes from the drain.
            return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError,
                SerializedData = JsonSerializer.Serialize($"{resultsSent} result were sent to the scoring program queue.")
            };
        }

        /// <summary>
        /// Drains _unsentResults under the gate. Each head batch is sent first and only then
        /// dequeued, so a batch is never lost before its outcome is known. The result is the
        /// response to report plus the number of results sent before the drain stopped.
        /// </summary>
        private async Task<(BcsResponse? lastResponse, int resultsSent)> SendUnsentResultsAsync()
        {
            // Waits asynchronously, so a caller blocked behind another drain does not hold a
            // thread.
            await _unsentResultsGate.WaitAsync();
            try
            {
                int numberOfSentResults = 0;
                string sessionGuid = string.Empty;
                BcsResponse? lastRefusal = null;
                // TryPeek leaves the batch in the queue while it is being sent. Only the single
                // drain holding the gate dequeues, so the batch it peeked is the one it later
                // removes.
                while (_unsentResults.TryPeek(out var results))
                {
                    // An empty batch has no session to send under, so it is dropped without a
                    // request.
                    if (!results.Any())
                    {
                        _unsentResults.TryDequeue(out _); // Just dequeue what we peeked.
                        continue;
                    }
                    // Every batch is built per session by SendResultsAsync, so the first result's
                    // session applies to all of them.
                    sessionGuid = results.First().SessionGuid;
                    var serializedRequest = JsonSerializer.Serialize(results);
                    // ignoreMonitoringStatus is true, so results are sent whatever the monitoring
                    // state is.
                    var response = await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.PutResults, sessionGuid, ignoreMonitoringStatus: true);
                    if (response.DataType == DataConnectorResponseData.ConnectionData)
                    {
                        // The ScoringProgram communicator received the batch. Accepted or not
                        // it is no longer ours to keep in the queue.
                        numberOfSentResults += results.Count;
                        _unsentResults.TryDequeue(out _); // Just dequeue what we peeked.
                    }
                    else
                    {
                        // A lost connection stops the drain at once. This batch and everything
                        // behind it stay queued, and the return carries the count sent before the
                        // break.
                        if (response.ErrorType == ErrorType.NoConnection)
                        {
                            // The count in the warning includes the batch that could not be sent.
                            string noConnection = $"No connection while {_unsentResults.SelectMany(c => c).Count()} are enqueued.";
                            BcsClientLogger.Warn(noConnection);
                            return (new BcsResponse {
                                    RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                                    SessionGuid = sessionGuid,
                                    DataType = DataConnectorResponseData.Failure,
                                    ErrorType = ErrorType.NoConnection,
                                    SerializedData = JsonSerializer.Serialize(noConnection) },
                                numberOfSentResults);
                        }

                        // The batch was refused: re-sending the same batch would be
                        // refused with the same outcome every time.
                        // Dequeue it and move it to the refused list, so the session is
                        // no longer blocked and the refusal stays visible instead of
                        // silently stalling the queue.
                        _unsentResults.TryDequeue(out _);
                        // DescribeRefusal turns the response into a readable reason, which is used
                        // both in the log and in the stored batch.
                        var reason = DescribeRefusal(response);
                        BcsClientLogger.Error(
                            $"The Data Connector refused {results.Count} result(s) for session '{sessionGuid}': {reason}");
                        // The refused batch keeps its session, its reason and its results until
                        // TakeRefusedResults collects it.
                        _refusedResults.Enqueue(new RefusedResultBatch(sessionGuid, reason, results));
                        // The drain goes on with the next batch after a refusal. Only the most
                        // recent refusal is kept to report.
                        lastRefusal = response;
                    }
                }

                if (lastRefusal != null)
                {
                    // Nothing is left to send, but the last attempt was refused:
                    // report the refusal instead of hiding it behind a "success" result.
                    return (lastRefusal, numberOfSentResults);
                }

                // A clean drain returns success with the session of the last batch sent, or an
                // empty string when nothing was in the queue.
                return (new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutResults,
                    SessionGuid = sessionGuid,
                    DataType = DataConnectorResponseData.ConnectionData,
                    ErrorType = ErrorType.NoError,
                    SerializedData = string.Empty
                }, numberOfSentResults);
            }
            finally
            {
                // Releasing in finally keeps the gate usable when SendDataAsync throws. The
                // exception goes to the caller, and the batch being sent stays at the head.
                _unsentResultsGate.Release();
            }
        }

        /// <summary>
        /// Returns the ScoringProgram's message that explains why a batch was refused.
        /// </summary>
        private static string DescribeRefusal(BcsResponse response)
        {
            try
            {
                // SerializedData is normally a JSON string. A JSON string value "Session closed"
                // yields Session closed, and a JSON null falls through to the ErrorType name.
                var message = JsonSerializer.Deserialize<string>(response.SerializedData ?? "");
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            catch (JsonException)
            {
                // Text that is not valid JSON, such as a bare Session closed, is returned as it
                // is. A null SerializedData fails to parse, is blank, and falls through to the
                // ErrorType name.
                if (!string.IsNullOrWhiteSpace(response.SerializedData)) return response.SerializedData;
            }
            // The fallback is the enum name of the error type, so the reason is never empty.
            return response.ErrorType.ToString();
        }

        /// <summary>
        /// Same per-session pattern as SendPlayerDataAsync. An empty input is rejected with
        /// ClientException and carries no message.
        /// </summary>
        public async Task<BcsResponse> SendHandrecordsAsync(IEnumerable<HandrecordDTO> dtos)
        {
            LogMethodEntry(nameof(SendHandrecordsAsync));

            if (!dtos.Any())
            {
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutHandrecords,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.ClientException
                };
            }

            //break down into list per session, to avoid data confusion due to concurrency
            var dtoLists = dtos.GroupBy(dto => dto.SessionGuid).ToList();
            // One PutHandrecords request per session, stopping at the first response that is not
            // ConnectionData.
            foreach (var dtoList in dtoLists)
            {
                var data = JsonSerializer.Serialize(dtoList.AsEnumerable());
                var response = await SendDataAsync(data, DataConnectorCommandsFromBCS.PutHandrecords, dtoList.Key, false);
                if (response.DataType != DataConnectorResponseData.ConnectionData) return response;
            }
            return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutHandrecords,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError,
                SerializedData = JsonSerializer.Serialize($"{dtos.Count()} handrecords have been sent to the scoringprogram queue.")
            };
        }

        /// <summary>
        /// Sends TD call status updates per session, just as handrecords are sent. Empty input is
        /// rejected before any request.
        /// </summary>
        public async Task<BcsResponse> SendTdCallStatusUpdatesAsync(IEnumerable<TdCallDTO> dtos)
        {
            LogMethodEntry(nameof(SendTdCallStatusUpdatesAsync));

            if (!dtos.Any())
            {
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.PutTdCalls,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.ClientException
                };
            }

            //break down into list per session, to avoid data confusion due to concurrency
            var dtoLists = dtos.GroupBy(dto => dto.SessionGuid).ToList();
            foreach (var dtoList in dtoLists)
            {
                var data = JsonSerializer.Serialize(dtoList.AsEnumerable());
                var response = await SendDataAsync(data, DataConnectorCommandsFromBCS.PutTdCalls, dtoList.Key, false);
                if (response.DataType != DataConnectorResponseData.ConnectionData) return response;
            }
            return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.PutTdCalls,
                DataType = DataConnectorResponseData.ConnectionData,
                ErrorType = ErrorType.NoError,
                SerializedData = JsonSerializer.Serialize($"{dtos.Count()} tdcall status updates have been sent to the scoringprogram queue.")
            };
        }

        /// <summary>
        /// Polls with an empty payload and an empty session and ignores the monitoring status. A
        /// positive LastQueueItemId becomes the default id for AcceptInitData. A response with 0
        /// leaves the previous id in place.
        /// </summary>
        public async Task<BcsResponse> PollForInitDataAsync()
        {
            LogMethodEntry(nameof(PollForInitDataAsync));
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollInitData, string.Empty, true);
            if (response.LastQueueItemId > 0)
            {
                _lastInitDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// Logs the entry only when the poll returned queued data. The stored id is used by
        /// AcceptContinueData.
        /// </summary>
        public async Task<BcsResponse> PollForContinueDataAsync()
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollContinueData, string.Empty, true);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForContinueDataAsync));
                _lastContinueDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// The stored id is shared by all sessions, so polling another session before accepting
        /// replaces the id that AcceptMovementUpdateData would send.
        /// </summary>
        public async Task<BcsResponse> PollForMovementUpdateDataAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollMovementUpdateData, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForMovementUpdateDataAsync), ("sessionGuid", sessionGuid));
                _lastUpdateMovementDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// The Quavovio2 and Quavovio3 settings are polled separately, and each keeps its own id.
        /// AcceptQuavovioSettingsUpdateData acknowledges both.
        /// </summary>
        public async Task<BcsResponse> PollForQuavovio2SettingsUpdateDataAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQuavovio2UpdateData, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForQuavovio2SettingsUpdateDataAsync), ("sessionGuid", sessionGuid));
                _lastUpdateQuavovio2SettingsDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        public async Task<BcsResponse> PollForQuavovio3SettingsUpdateDataAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQuavovio3UpdateData, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForQuavovio3SettingsUpdateDataAsync), ("sessionGuid", sessionGuid));
                _lastUpdateQuavovio3SettingsDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// Stores the section update id for AcceptSectionUpdateData, which sends it unless the
        /// caller passes an explicit id.
        /// </summary>
        public async Task<BcsResponse> PollForSectionUpdateDataAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollSectionUpdateData, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForSectionUpdateDataAsync), ("sessionGuid", sessionGuid));
                _lastUpdateSectionDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// Keyed by event guid rather than session guid. The stored id feeds
        /// AcceptAddedSessionData.
        /// </summary>
        public async Task<BcsResponse> PollForAddedSessionAsync(string eventGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollAddedSessionData, eventGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForAddedSessionAsync), ("eventGuid", eventGuid));
                _lastAddedSessionDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// all chooses between asking for every queued result and only new ones, and both share the
        /// same stored id. The monitoring flag is left at the SendDataAsync default of false.
        /// </summary>
        public async Task<BcsResponse> PollForResultsAsync(string sessionGuid, bool all)
        {
            DataConnectorCommandsFromBCS command = all ? DataConnectorCommandsFromBCS.PollQueueForAllResults : DataConnectorCommandsFromBCS.PollQueueForNewResults;
            var response = await SendDataAsync(string.Empty, command, sessionGuid);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForResultsAsync), ("sessionGuid", sessionGuid), ("all", all));
                _lastResultQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// The stored id is what AcceptPlayerData sends by default.
        /// </summary>
        public async Task<BcsResponse> PollForPlayerDataAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQueueForPlayerData, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForPlayerDataAsync), ("sessionGuid", sessionGuid));
                _lastPlayerDataQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// The stored id is what AcceptParticipations sends by default.
        /// </summary>
        public async Task<BcsResponse> PollForParticipationsAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQueueForParticipations, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForParticipationsAsync), ("sessionGuid", sessionGuid));
                _lastParticipationQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// The stored id is what AcceptHandrecords sends by default.
        /// </summary>
        public async Task<BcsResponse> PollForHandrecordsAsync(string sessionGuid)
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQueueForHandrecords, sessionGuid, false);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForHandrecordsAsync), ("sessionGuid", sessionGuid));
                _lastHandrecordQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// As with results, all selects the all or new TD call command, and the id feeds
        /// AcceptTdCallStatusData.
        /// </summary>
        public async Task<BcsResponse> PollForTdCallStatusUpdateDataAsync(string sessionGuid, bool all)
        {
            var command = all ? DataConnectorCommandsFromBCS.PollQueueForAllTdCalls : DataConnectorCommandsFromBCS.PollQueueForNewTdCalls;
            var response = await SendDataAsync(string.Empty, command, sessionGuid);
            if (response.LastQueueItemId > 0)
            {
                LogMethodEntry(nameof(PollForResultsAsync),("sessionGuid", sessionGuid), ("all", all));
                _lastTdCallQueueItemId = response.LastQueueItemId;
            }
            return response;
        }

        /// <summary>
        /// Stores no queue id. The entry is logged only when the reply is a ShutdownMessage, so
        /// routine empty polls leave no trace.
        /// </summary>
        public async Task<BcsResponse> PollForShutdownRequest() 
        {
            var response = await SendDataAsync(string.Empty, DataConnectorCommandsFromBCS.PollQueueForShutDownRequest, "", false);
            if (response.DataType == DataConnectorResponseData.ShutdownMessage) LogMethodEntry(nameof(PollForShutdownRequest));
            return response;
        }

        /// <summary>
        /// An explicit id wins, and otherwise the last polled id is used. It is sent as a bare JSON
        /// number, so a poll that returned 42 sends "42". Without any poll, 0 is sent.
        /// </summary>
        public async Task<BcsResponse> AcceptInitData(int? lastInitDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptInitData), ("lastInitDataQueueItemId", lastInitDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastInitDataQueueItemId ?? _lastInitDataQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptInitData, "", true);
        }

        /// <summary>
        /// Acknowledges continue data with the same id rule as AcceptInitData, ignoring the
        /// monitoring status.
        /// </summary>
        public async Task<BcsResponse> AcceptContinueData(int? lastContinueDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptContinueData), ("lastContinueDataQueueItemId", lastContinueDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastContinueDataQueueItemId ?? _lastContinueDataQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptContinueData, "", true);
        }

        /// <summary>
        /// Sends the given id, or else the stored movement id, under the given session.
        /// </summary>
        public async Task<BcsResponse> AcceptMovementUpdateData(string sessionGuid, int? lastMovementUpdateDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptMovementUpdateData), ("lastMovementUpdateDataQueueItemId", _lastUpdateMovementDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastMovementUpdateDataQueueItemId ?? _lastUpdateMovementDataQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptMovementUpdateData, sessionGuid, false);
        }

        /// <summary>
        /// The Quavovio2 and Quavovio3 acknowledgements are separate requests. Each is sent only
        /// when its id, explicit or stored, is above 0.
        /// </summary>
        public async Task<BcsResponse> AcceptQuavovioSettingsUpdateData(string sessionGuid, int? lastQuavovio2SettingsUpdateDataQueueItemId = null, int? lastQuavovio3SettingsUpdateDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptQuavovioSettingsUpdateData), ("sessionGuid", sessionGuid), ("lastQuavovio2SettingsUpdateDataQueueItemId", lastQuavovio2SettingsUpdateDataQueueItemId), ("lastQuavovio3SettingsUpdateDataQueueItemId", lastQuavovio3SettingsUpdateDataQueueItemId));
            var bm2QueueItemId = lastQuavovio2SettingsUpdateDataQueueItemId ?? _lastUpdateQuavovio2SettingsDataQueueItemId;
            var bm3QueueItemId = lastQuavovio3SettingsUpdateDataQueueItemId ?? _lastUpdateQuavovio3SettingsDataQueueItemId;
            BcsResponse? response = null;
            if (bm2QueueItemId > 0)
            {
                var serializedRequest = JsonSerializer.Serialize(bm2QueueItemId);
                response = await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptQuavovio2UpdateData, sessionGuid, false);
            }
            if(bm3QueueItemId > 0)
            {
                var serializedRequest = JsonSerializer.Serialize(bm3QueueItemId);
                var bm3Response = await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptQuavovio3UpdateData, sessionGuid, false);
                // The Quavovio3 response replaces the Quavovio2 one unless the Quavovio2 response
                // was an Error, so an earlier error is the one reported. When only Quavovio3 was
                // sent, response is null and bm3Response is taken.
                if (response?.DataType != DataConnectorResponseData.Error) response = bm3Response;
            }
            // Neither id was positive, so nothing was sent and a ClientException explains why.
            if (response == null) response = new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.AcceptQuavovio2UpdateData,
                DataType = DataConnectorResponseData.Failure,
                ErrorType = ErrorType.ClientException,
                SerializedData = JsonSerializer.Serialize("No Quavovio 2 or 3 settings updates to accept.")
            };
            return response;
        }

        /// <summary>
        /// Acknowledges section updates for a session with the explicit or stored id.
        /// </summary>
        public async Task<BcsResponse> AcceptSectionUpdateData(string sessionGuid, int? lastSectionUpdateDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptSectionUpdateData), ("sessionGuid", sessionGuid), ("lastSectionUpdateDataQueueItemId", lastSectionUpdateDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastSectionUpdateDataQueueItemId ?? _lastUpdateSectionDataQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptSectionUpdateData, sessionGuid, false);
        }

        /// <summary>
        /// Acknowledges added sessions under the event guid, with the explicit or stored id.
        /// </summary>
        public async Task<BcsResponse> AcceptAddedSessionData(string eventGuid, int? lastAddedSessionDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptAddedSessionData), ("eventGuid", eventGuid), ("lastAddedSessionDataQueueItemId", lastAddedSessionDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastAddedSessionDataQueueItemId ?? _lastAddedSessionDataQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptAddedSessionData, eventGuid, false);
        }

        /// <summary>
        /// Acknowledges results for a session. The stored id is shared by both modes of
        /// PollForResultsAsync.
        /// </summary>
        public async Task<BcsResponse> AcceptResults(string sessionGuid, int? lastResultQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptResults), ("sessionGuid", sessionGuid), ("lastResultQueueItemId", lastResultQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastResultQueueItemId ?? _lastResultQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptResults, sessionGuid, false);
        }

        /// <summary>
        /// This shall acknowlege the data connector that the result of the polling of the player data
        /// is received from the server side 
        /// </summary>
        /// <param name="organizationId">The connector shifted from OrganizationId to SessionGuid for processing consistency</param>
        /// <returns></returns>
        public async Task<BcsResponse> AcceptPlayerData(string organizationId, int? lastPlayerDataQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptPlayerData), ("organizationId", organizationId), ("lastPlayerDataQueueItemId", lastPlayerDataQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastPlayerDataQueueItemId ?? _lastPlayerDataQueueItemId);
            // organizationId travels in the session guid argument of SendDataAsync.
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptPlayerData, organizationId, false);
        }

        /// <summary>
        /// Acknowledges participations for a session with the explicit or stored id.
        /// </summary>
        public async Task<BcsResponse> AcceptParticipations(string sessionGuid, int? lastParticipationQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptParticipations), ("sessionGuid", sessionGuid), ("lastParticipationQueueItemId", lastParticipationQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastParticipationQueueItemId ?? _lastParticipationQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptParticipations, sessionGuid, false);
        }

        /// <summary>
        /// Acknowledges handrecords for a session with the explicit or stored id.
        /// </summary>
        public async Task<BcsResponse> AcceptHandrecords(string sessionGuid, int? lastHandrecordQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptHandrecords), ("sessionGuid", sessionGuid), ("lastHandrecordQueueItemId", lastHandrecordQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastHandrecordQueueItemId ?? _lastHandrecordQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptHandrecords, sessionGuid, false);
        }

        /// <summary>
        /// Acknowledges TD call status data for a session with the explicit or stored id.
        /// </summary>
        public async Task<BcsResponse> AcceptTdCallStatusData(string sessionGuid, int? lastTdCallQueueItemId = null)
        {
            LogMethodEntry(nameof(AcceptTdCallStatusData), ("sessionGuid", sessionGuid), ("lastTdCallQueueItemId", lastTdCallQueueItemId));
            var serializedRequest = JsonSerializer.Serialize(lastTdCallQueueItemId ?? _lastTdCallQueueItemId);
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.AcceptTdCalls, sessionGuid, false);
        }

        /// <summary>
        /// Continuation of a session is not possible if the scoring program does not have the participation data after an unexpected
        /// circumstance in which the program is abandoned. This method introduces a way to recover this data form the
        /// Web Server queue to wipe the system out again.
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="sectionLetters"></param>
        /// <returns></returns>
        public async Task<BcsResponse> GetMovementAsync(string sessionGuid, string sectionLetters)
        {
            LogMethodEntry(nameof(GetMovementAsync), ("sessionGuid", sessionGuid), ("sectionLetters", sectionLetters));
            try
            {
                // The request reuses SectionDTO to carry just the session and the section letters.
                var requestData = new SectionDTO()
                {
                    SessionGuid = sessionGuid,
                    Letters = sectionLetters
                };
                var serializedRequest = JsonSerializer.Serialize(requestData);
                var response = await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.GetMovement, sessionGuid);
                // A reply tagged with another command is treated as a mismatched answer and
                // reported as InvalidSerializedParameter.
                if (response.RequestCommand != DataConnectorCommandsFromBCS.GetMovement)
                {
                    string msg = $"The {DataConnectorCommandsFromBCS.GetMovement} command returned an unexpected result: '{response.RequestCommand}'";
                    LogError(new Exception(msg));
                    return new BcsResponse()
                    {
                        RequestCommand = DataConnectorCommandsFromBCS.GetMovement,
                        DataType = DataConnectorResponseData.Failure,
                        ErrorType = ErrorType.InvalidSerializedParameter,
                        SerializedData = JsonSerializer.Serialize(msg)
                    };
                }

                // Any data type other than MovementData becomes FailedToGetMovementData. The
                // message includes the far side's text, and if that text is not a JSON string, the
                // catch below reports the parse error instead.
                if (response.DataType != DataConnectorResponseData.MovementData)
                {
                    string msg = $"The {ScoringProgramDataConnectorCommands.GetMovement} failed: {response.DataType}-{response.ErrorType}: '{JsonSerializer.Deserialize<string?>(response.SerializedData)}'";
                    LogError(new Exception(msg));
                    return new BcsResponse()
                    {
                        RequestCommand = DataConnectorCommandsFromBCS.GetMovement,
                        DataType = DataConnectorResponseData.Failure,
                        ErrorType = ErrorType.FailedToGetMovementData,
                        SerializedData = JsonSerializer.Serialize(msg)
                    };
                }
                // Success is rewrapped with NoError, and the movement data is passed through
                // untouched.
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.GetMovement,
                    DataType = DataConnectorResponseData.MovementData,
                    ErrorType = ErrorType.NoError,
                    SerializedData = response.SerializedData
                };
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged as well as returned, unlike Ping, which only
                // returns them.
                LogError(ex);
                return new BcsResponse()
                {
                    RequestCommand = DataConnectorCommandsFromBCS.GetMovement,
                    DataType = DataConnectorResponseData.Failure,
                    ErrorType = ErrorType.UnhandledException,
                    SerializedData = JsonSerializer.Serialize(ex.Message)
                };
            }
        }

        /// <summary>
        /// Get data of one player which can be used for the verify operator entered Player number.
        /// </summary>
        /// <param name="sessionGuid">Mandatory. The Data Connector uses the scoring program data of this session to validate this number. Check for null-empty before calling this method</param>
        /// <param name="playerNumber">Mandatory. The player's full number as punched in by an operator. Check for null-empty before calling this method</param>
        /// <returns></returns>
        public async Task<BcsResponse> GetPlayerAsync(string sessionGuid, string playerNumber)
        {
            LogMethodEntry(nameof(GetPlayerAsync), ("sessionGuid", sessionGuid), ("playerNumber", playerNumber));

            // Both inputs are checked before any request, so an empty one never reaches the Data
            // Connector.
            if (sessionGuid.IsNullOrEmpty()) return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.GetPlayer,
                DataType = DataConnectorResponseData.Failure,
                ErrorType = ErrorType.ClientException,
                SerializedData = JsonSerializer.Serialize("Empty organizationId")
            };

            if (playerNumber.IsNullOrEmpty()) return new BcsResponse()
            {
                RequestCommand = DataConnectorCommandsFromBCS.GetPlayer,
                DataType = DataConnectorResponseData.Failure,
                ErrorType = ErrorType.ClientException,
                SerializedData = JsonSerializer.Serialize("Empty playerNumber")
            };

            // The lookup reuses ParticipationDTO to carry just the session and the typed player
            // number.
            var requestData = new ParticipationDTO()
            {
                SessionGuid = sessionGuid,
                PlayerNumber = playerNumber
            };
            var serializedRequest = JsonSerializer.Serialize(requestData);
            // Sent with the monitoring status ignored, like other interactive lookups.
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.GetPlayer, sessionGuid, true);
        }

        /// <summary>
        /// Sends meta information about the event, in which at least the line up of players is passed
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public async Task<BcsResponse> SetStatusInfo(BCSManagementResponseDTO info)
        {
            LogMethodEntry(nameof(SetStatusInfo));
            var serializedRequest = JsonSerializer.Serialize(info);
            // Routed by the event guid of the DTO rather than by a session.
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.SetStatus, info.EventGuid, true);
        }

        public async Task<BcsResponse> SetAllSessionsInfo(BCSManagementResponseDTO info)
        {
            LogMethodEntry(nameof(SetAllSessionsInfo));
            var serializedRequest = JsonSerializer.Serialize(info);
            // Same shape as SetStatusInfo but sends the SetAllSessions command.
            return await SendDataAsync(serializedRequest, DataConnectorCommandsFromBCS.SetAllSessions, info.EventGuid, true);
        }

        /// <summary>
        /// The only transport point: every request in this class goes through it.
        /// ignoreMonitoringStatus defaults to false when a caller leaves it out.
        /// </summary>
        protected abstract Task<BcsResponse> SendDataAsync(string serializedData, DataConnectorCommandsFromBCS command, string sessionGuid, bool ignoreMonitoringStatus = false);

        /// <summary>
        /// Returns the batches that have been refused since the last call, clearing the list.
        /// </summary>
        /// <returns></returns>
        public List<RefusedResultBatch> TakeRefusedResults()
        {
            // Dequeues until empty, so each refused batch is returned once. A batch refused while
            // this runs is either included or left for the next call.
            var refused = new List<RefusedResultBatch>();
            while (_refusedResults.TryDequeue(out var batch)) refused.Add(batch);
            return refused;
        }
    }
}
