/*
 * Connects to the data connector's local named pipe and exchanges newline-delimited JSON.
 * SendDataAsync writes a BcsRequest as one line and reads one BcsResponse line back under a
 * timeout. ConnectAsync must succeed first; until then requests get a NoConnection reply. The gate
 * lets one exchange through at a time, since a reply is matched to its request only by its order
 * on the pipe. I/O errors, timeouts and end of stream close the pipe, so the next ConnectAsync
 * builds a fresh one.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using System.IO.Pipes;
using System.Text.Json;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication
{
    /// <summary>
    /// Sends BCS &lt;-&gt; data connector traffic over the data connector's named pipe: each request is one JSON line,
    /// answered by one JSON line. One request at a time passes the gate.
    /// </summary>
    public sealed class BcsDataConnectorPipeClient : BcsDataConnectorClientCommandManager, IBcsDataConnectorClient
    {
        /// <summary>
        /// DataConnectorService names its BCS pipe server with this constant, so both ends meet on
        /// the same pipe.
        /// </summary>
        public const string PipeName = "BellaLin.Quavovio.DataConnector.Bcs";

        public static BcsDataConnectorPipeClient Instance { get; } = new BcsDataConnectorPipeClient();

        private readonly ServerAccessGate _gate;
        /// <summary>
        /// The pipe and its reader and writer are set together in ConnectAsync and cleared together
        /// by ClosePipe.
        /// </summary>
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        private BcsDataConnectorPipeClient()
        {
            _gate = new ServerAccessGate(5000, BcsClientLogger, null, null, "data connector's pipe");
        }

        public override bool IsActive => _pipe?.IsConnected == true;

        public override (DataConnectorResponseData, string, ErrorType) Connect(string connectionName)
            => ConnectAsync(connectionName).GetAwaiter().GetResult();

        public override async Task<(DataConnectorResponseData, string, ErrorType)> ConnectAsync(string connectionName)
        {
            // A live pipe is kept, so repeated calls are harmless.
            if (IsActive)
            {
                return (DataConnectorResponseData.Approved, $"{connectionName} is connected.", ErrorType.NoError);
            }
            ClosePipe();
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // Throws if no server listens within TimeOutInMilliSeconds; the catch below turns
                // that into a NoConnection reply.
                await pipe.ConnectAsync(TimeOutInMilliSeconds);
            }
            catch (Exception ex)
            {
                pipe.Dispose();
                LogError(ex);
                return (DataConnectorResponseData.Error, ex.Message, ErrorType.NoConnection);
            }
            _pipe = pipe;
            _reader = new StreamReader(pipe);
            // AutoFlush sends each request line at once; otherwise it could sit in the buffer
            // while the read waits for a reply that never comes.
            _writer = new StreamWriter(pipe) { AutoFlush = true };
            return (DataConnectorResponseData.Approved, $"{connectionName} connected to pipe '{PipeName}'.", ErrorType.NoError);
        }

        public override async Task<BcsResponse> ConnectAsync()
        {
            var (dataType, message, errorType) = await ConnectAsync(nameof(BcsDataConnectorPipeClient));
            // The message is JSON-serialized as a string, matching the replies that Response
            // builds.
            return new BcsResponse
            {
                RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Connect,
                DataType = dataType,
                ErrorType = errorType,
                SerializedData = JsonSerializer.Serialize(message)
            };
        }

        public override async Task<BcsResponse> DisconnectAsync()
        {
            // Sent past the monitoring check, and the pipe is closed whatever the reply.
            var response = await SendDataAsync("", DataConnectorCommunicator.DataConnectorCommandsFromBCS.Disconnect, "", true);
            ClosePipe();
            return response;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClosePipe();
            }
        }

        protected override async Task<BcsResponse> SendDataAsync(string serializedData,
            DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string sessionGuid, bool ignoreMonitoringStatus = false)
        {
            if (!ignoreMonitoringStatus && !IsMonitoring)
            {
                return Response(command, DataConnectorResponseData.Message, ErrorType.NoError, "Client is inactive.");
            }
            // The try starts after this check, so the finally releases the gate only when it was
            // taken.
            if (!await _gate.GetServerAccessAsync(null, command.ToString()))
            {
                return Response(command, DataConnectorResponseData.Error, ErrorType.ConnectionTimedOut, "Connection timed out.");
            }
            try
            {
                if (!IsActive)
                {
                    return Response(command, DataConnectorResponseData.Failure, ErrorType.NoConnection, $"Pipe '{PipeName}' is not connected.");
                }
                var request = new BcsRequest { Command = command, SessionGuid = sessionGuid, SerializedData = serializedData };
                // System.Text.Json writes compact output and escapes line breaks inside strings,
                // so the request stays on one line.
                await _writer.WriteLineAsync(JsonSerializer.Serialize(request));
                // The timeout covers only the wait for the reply, not the write.
                using var timeOut = new CancellationTokenSource(TimeOutInMilliSeconds);
                var line = await _reader.ReadLineAsync(timeOut.Token);
                // ReadLineAsync gives null at end of stream, when the server has closed its end.
                if (line == null)
                {
                    ClosePipe();
                    return Response(command, DataConnectorResponseData.Failure, ErrorType.NoConnection, "The data connector closed the pipe.");
                }
                // A JSON literal null deserializes to null; malformed JSON throws and falls to the
                // last catch, which keeps the pipe open.
                return JsonSerializer.Deserialize<BcsResponse>(line)
                    ?? Response(command, DataConnectorResponseData.Error, ErrorType.InvalidData, "Empty response");
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Closing the pipe after a timeout keeps a late reply from being read as the
                // answer to the next request.
                LogError(ex);
                ClosePipe();
                return Response(command, DataConnectorResponseData.Failure, ErrorType.NoConnection, ex.Message);
            }
            catch (Exception ex)
            {
                LogError(ex);
                return Response(command, DataConnectorResponseData.Error, ErrorType.UnhandledException, ex.Message);
            }
            finally
            {
                // Runs on every path after the gate was taken, including the early NoConnection
                // return.
                _gate.ReleaseServerAccess();
            }
        }

        private static BcsResponse Response(DataConnectorCommunicator.DataConnectorCommandsFromBCS command,
            DataConnectorResponseData dataType, ErrorType errorType, string message) => new()
        {
            RequestCommand = command,
            DataType = dataType,
            ErrorType = errorType,
            SerializedData = JsonSerializer.Serialize(message)
        };

        private void ClosePipe()
        {
            // The null checks let ClosePipe run more than once; afterwards IsActive is false.
            _reader?.Dispose();
            _writer = null;
            _reader = null;
            _pipe?.Dispose();
            _pipe = null;
        }
    }
}
