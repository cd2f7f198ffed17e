using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;
using BellaLin.Framework.Net5.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication
{
    /// <summary>
    /// Sends BCS <-> data connector traffic over HTTP instead of the named pipe. This is how BCS
    /// reaches a data connector that runs elsewhere - for example inside a container, where the
    /// named-pipe server cannot follow. See BCS-454.
    /// </summary>
    public sealed class BcsDataConnectorHttpClient : BcsDataConnectorClientCommandManager, IBcsDataConnectorClient
    {
        private static readonly ILoggingService DebugLogger = LoggingProvider.GetLogger("DebugLogger");
        private static readonly ILoggingService ErrorLogger = LoggingProvider.GetLogger("ErrorLogger");
        public static readonly ILoggingService CompositeErrorLogger =
            new CompositeLogger(DebugLogger, ErrorLogger);

        [System.Obsolete("The cloud hosted data connector has been retired. Use the BaseAddress property to target a data connector host.")]
        public const string ProductionUrlWithoutProtocol = "dataconnector-cloud.example";

        [System.Obsolete("The cloud hosted data connector has been retired. Use the BaseAddress property to target a data connector host.")]
        public const string ProductionUrl = $"https://{ProductionUrlWithoutProtocol}";

        public const string LocalHostUrlWithoutProtocol = "localhost:5079";

        public const string LocalHostUrl = $"http://{LocalHostUrlWithoutProtocol}";

        public const string ApiCall = "dc-bcs";

        // Where a running data connector publishes the HTTP port it actually bound.
        // Written as <DataConnectorPublicationRegistryKey>\HttpPort.
        public const string DataConnectorPublicationRegistryKey = @"Software\BellaLin BV\QuavovioDataConnector";

        public const string PublishedHttpPortValueName = "HttpPort";

        public const string PublishedHttpBindingValueName = "HttpBinding";

        // The publishing process id; readers only believe a publication published by a process
        // that is still running, so a killed connector cannot strand a stale port (BCS-485).
        public const string PublishedProcessIdValueName = "HttpProcessId";

        public const string DataConnectorProcessName = "BellaLin.Quavovio.DataConnectorService";

        private string _baseAddress;

        private string _clubId;
        private string _licenceKey;
        // Loopback must never travel through an HTTP proxy: with a proxy the request is sent to
        // the proxy instead, and it comes back as "400 Bad Request" - nothing like the refusal the
        // connector would have given.
        private static readonly HttpClientHandler NoProxyHandler = new HttpClientHandler { UseProxy = false };

        /// <summary>
        /// The one instance for the process. Each Instance call overwrites its club id, licence key
        /// and base address for every holder.
        /// </summary>
        private static BcsDataConnectorHttpClient _instance;

        /// <summary>
        /// The localhost port a running data connector published, or null when nothing is
        /// published, so the caller falls back to the well-known <see cref="LocalHostUrl"/>.
        /// The publisher must still be alive: readers never dial a dead process's dead port (BCS-485).
        /// </summary>
        public static int? PublishedLocalHttpPort
        {
            get
            {
                try
                {
                    using RegistryKey key = OpenLivePublicationKey();
                    // Only a DWord, read as int, in the range 1..65535 counts. Any other kind of
                    // value, a dead publisher or a registry error gives null.
                    if (key?.GetValue(PublishedHttpPortValueName) is int port && port > 0 && port <= 65535) return port;
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// The binding a running data connector published, or null when nothing is published or
        /// the value is unreadable.
        /// </summary>
        public static string PublishedLocalHttpBinding
        {
            get
            {
                try
                {
                    using RegistryKey key = OpenLivePublicationKey();
                    // A value that is not a string gives null rather than throwing.
                    return key?.GetValue(PublishedHttpBindingValueName) as string;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The publication state for diagnostics, e.g. "port 5781, binding 'http://+:5781/',
        /// process 12860 (running)", "... (no longer running: values ignored)".
        /// </summary>
        public static string DescribePublication()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(DataConnectorPublicationRegistryKey);
                if (key == null) return "nothing published";

                // Example: pid 12860 whose process has exited gives "process 12860 (no longer
                // running: values ignored)".
                string processState = key.GetValue(PublishedProcessIdValueName) is int publisherPid
                    ? $"process {publisherPid} ({(IsPublisherRunning(key) ? "running" : "no longer running: values ignored")})"
                    : "no process id (connector from before BCS-485)";
                return $"port {key.GetValue(PublishedHttpPortValueName) ?? "-"}, binding '{key.GetValue(PublishedHttpBindingValueName) ?? "-"}', {processState}";
            }
            catch (System.Exception ex) { return "unreadable: " + ex.Message; }
        }

        // The publication key, but only while its publishing process is still running.
        // Dispose the returned key.
        private static RegistryKey OpenLivePublicationKey()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(DataConnectorPublicationRegistryKey);
            // The caller owns the returned key and must dispose it. A key from a dead publisher is
            // disposed here.
            if (key == null || IsPublisherRunning(key)) return key; // nothing published, or alive

            key.Dispose();
            return null;
        }

        /// <summary>
        /// Whether the recorded publisher is still running. No recorded pid (connector from
        /// before BCS-485) counts as running.
        /// </summary>
        private static bool IsPublisherRunning(RegistryKey key)
        {
            // A missing pid, or one not stored as a DWord, is trusted as running.
            if (key.GetValue(PublishedProcessIdValueName) is not int pid) return true;

            try
            {
                using Process process = Process.GetProcessById(pid);
                // A pid can be reused by an unrelated program, so the process name must match too.
                // GetProcessById throws when no such process exists, which counts as not running.
                return string.Equals(process.ProcessName, DataConnectorProcessName, System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The data connector url on this machine, honouring the published port;
        /// <see cref="LocalHostUrl"/> when nothing is published.
        /// </summary>
        public static string LocalHostDiscoveredUrl
        {
            get
            {
                int? publishedPort = PublishedLocalHttpPort;
                return publishedPort.HasValue ? $"http://localhost:{publishedPort.Value}" : LocalHostUrl;
            }
        }

        [System.Obsolete("The cloud hosted data connector has been retired and the local host url is the default. Use the BaseAddress property to target a different data connector host.")]
        public static bool UseLocalHost { get; set; }

        [System.Obsolete("The cloud hosted data connector has been retired. Use the UrlRoot property, which honours BaseAddress and defaults to LocalHostUrl.")]
        public static string ApiUrlRoot => UseLocalHost ? LocalHostUrl : ProductionUrl;

        [System.Obsolete("The cloud hosted data connector has been retired. Use the UrlRoot property, which honours BaseAddress and defaults to LocalHostUrl.")]
        public static string ApiCallUrlWithoutProtocol => UseLocalHost ? LocalHostUrlWithoutProtocol : ProductionUrlWithoutProtocol;

        // Points the client at a data connector host other than localhost. BCS reaches a data
        // connector in a container, or on another machine entirely, by giving it a base address.
        public string BaseAddress
        {
            get => _baseAddress;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _baseAddress = null;
                    return;
                }

                if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out System.Uri uri) ||
                    (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
                {
                    throw new System.ArgumentException($"'{value}' is not an absolute http or https url.", nameof(BaseAddress));
                }

                _baseAddress = value.TrimEnd('/');
            }
        }

        /// <summary>
        /// This is re-evaluated on every use, so the registry is read again each time. A connector
        /// that restarts on another port is picked up by the next retry.
        /// </summary>
        public string UrlRoot => string.IsNullOrWhiteSpace(_baseAddress) ? LocalHostDiscoveredUrl : _baseAddress;

        static BcsDataConnectorHttpClient()
        {
            // The static constructor runs once per process, before the first Instance call.
            string logsDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BCS.Net", "Logs");
            // The http client runs inside the BCS and scoring program processes, so (like the pipe
            // client) it writes under its own source rather than the data connector service's.
            SetLoggingConfiguration("BcsClientLogger", logsDir, true, null, true);
        }

        public static BcsDataConnectorHttpClient Instance(string clubId, string licenceKey, bool useLocalHost = false)
        {
            // The base address is reset on every call. Set BaseAddress afterwards, as the overload
            // below does.
            _instance ??= new BcsDataConnectorHttpClient();
            _instance._clubId = clubId;
            _instance._licenceKey = licenceKey;
            _instance._baseAddress = null;
            UseLocalHost = useLocalHost;
            return _instance;
        }

        // Same as above, but targets a specific data connector host. Used when BCS talks to a data
        // connector that runs elsewhere - inside a container, say.
        public static BcsDataConnectorHttpClient Instance(string clubId, string licenceKey, string baseAddress)
        {
            // Club id and licence key are already replaced here, even if the address that follows
            // throws.
            BcsDataConnectorHttpClient client = Instance(clubId, licenceKey);
            client.BaseAddress = baseAddress;
            return client;
        }

        private BcsDataConnectorHttpClient()
        {
            _gate = new ServerAccessGate(5000, null, LogRefusal, null, null);
            _clubId = string.Empty;
            _licenceKey = string.Empty;
        }

        // The http transport holds no connection open, so it is always active.
        public override bool IsActive => true;

        // http-only: there is no connect handshake, and no reason to pretend one works.
        public override (DataConnectorResponseData, string, ErrorType) Connect(string connectionName)
            => (DataConnectorResponseData.None, "Not implemented for http", ErrorType.NotImplemented);

        public override async Task<BcsResponse> ConnectAsync()
        {
            string url = UrlRoot;
            string reply;
            bool connected;
            try
            {
                using HttpClient httpClient = new HttpClient(NoProxyHandler, false) { Timeout = System.TimeSpan.FromSeconds(3) };
                using HttpResponseMessage pingResponse = await httpClient.GetAsync(url);
                pingResponse.EnsureSuccessStatusCode();
                reply = await pingResponse.Content.ReadAsStringAsync();
            }
            catch (System.Exception ex)
            {
                // A non-success status throws too, so every failed ping is logged here.
                CompositeErrorLogger.Error($"Data connector ping to {url} failed: {ex.Message}");
                // On failure the reply is the exception text, so the caller receives the error
                // message as SerializedData.
                reply = ex.Message;
            }
            // The ping counts as connected only when the body carries this marker. A success
            // status from some other server is reported as an error.
            connected = reply.Contains("Quavovio dataconnector service version");

            return new BcsResponse
            {
                RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Connect,
                DataType = connected ? DataConnectorResponseData.Approved : DataConnectorResponseData.Error,
                ErrorType = connected ? ErrorType.NoError : ErrorType.UnknownException,
                SerializedData = JsonSerializer.Serialize(reply),
            };
        }

        public override Task<(DataConnectorResponseData, string, ErrorType)> ConnectAsync(string connectionName)
            => Task.FromResult<(DataConnectorResponseData, string, ErrorType)>(
                (DataConnectorResponseData.None, "Not implemented for http", ErrorType.NotImplemented));

        // Nothing to close down: the http client holds no connection open, and tearing down the
        // dispatch has to leave this instance usable, because BcsDataConnectorHttpClient is
        // process-wide and reused for the next club.
        public override Task<BcsResponse> DisconnectAsync() => Task.FromResult(new BcsResponse
        {
            RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Disconnect,
            DataType = DataConnectorResponseData.Approved,
            ErrorType = ErrorType.NotImplemented,
        });

        /// <summary>
        /// Disposal must not tear anything down, because the instance is reused for the next club.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Intentionally empty - see DisconnectAsync.
        }

        // A ping is the connect probe, reported as a ping.
        public override async Task<BcsResponse> Ping()
        {
            // Ping runs the same 3-second probe as ConnectAsync and does not take the server gate.
            BcsResponse connect = await ConnectAsync();
            return new BcsResponse
            {
                RequestCommand = DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping,
                DataType = connect.DataType,
                ErrorType = connect.ErrorType,
                SerializedData = connect.SerializedData,
            };
        }

        protected override async Task<BcsResponse> SendDataAsync(string serializedData,
            DataConnectorCommunicator.DataConnectorCommandsFromBCS command, string sessionGuid, bool ignoreMonitoringStatus = false)
        {
            DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord requestLogRecord =
                new DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>.DataConnectorLogRecord(
                    DataConnectorLogLevel.Detailed, LoggingSource, command, serializedData, nameof(SendDataAsync));
            DataConnectorClientLogger.CreateRequestLogContent(requestLogRecord);

            // An inactive client answers without contacting the server and without taking the
            // gate. Only the request log has been written.
            if (!ignoreMonitoringStatus && !IsMonitoring)
            {
                return new BcsResponse()
                {
                    RequestCommand = command,
                    DataType = DataConnectorResponseData.Message,
                    ErrorType = ErrorType.NoError,
                    SerializedData = JsonSerializer.Serialize("Client is inactive."),
                };
            }

            // One client, one server - the same rule the named pipe client has used since
            // BCS-448.
            if (!await GetServerAccessAsync())
            {
                // Access was never granted here, so this return sits outside the try and does not
                // release the gate.
                return new BcsResponse
                {
                    RequestCommand = command,
                    DataType = DataConnectorResponseData.Error,
                    ErrorType = ErrorType.ConnectionTimedOut,
                    SerializedData = JsonSerializer.Serialize("Connection timed out."),
                };
            }

            try
            {
                BcsRequest request = new()
                {
                    ClubId = _clubId,
                    LicenceKey = _licenceKey,
                    Command = command,
                    SessionGuid = sessionGuid,
                    SerializedData = serializedData,
                };

                // Serialized once, outside the retry loop.
                string serializedRequest = JsonSerializer.Serialize(request);

                using HttpClient httpClient = new HttpClient(NoProxyHandler, false);
                // Five attempts. The waits after failures 1 to 4 are 200, 400, 600 and 800 ms, 2
                // seconds in all. After the fifth failure there is no wait.
                int retryCounter = 5;
                while (retryCounter > 0)
                {
                    using HttpRequestMessage message = new(HttpMethod.Post, UrlRoot + "/" + ApiCall);
                    using StringContent content = new(serializedRequest, Encoding.UTF8, "application/json");
                    message.Content = content;

                    HttpResponseMessage httpResponse = null;
                    try
                    {
                        httpResponse = await httpClient.SendAsync(message);
                    }
                    catch (System.Exception ex)
                    {
                        CompositeErrorLogger.Error(ex);

                        //hold on if there was a problem. We can try again.
                        --retryCounter;
                        if (retryCounter > 0)
                        {
                            await Task.Delay(1000 - (retryCounter * 200));
                        }
                    }

                    if (httpResponse != null)
                    {
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            using (httpResponse)
                            {
                                // A body of JSON "null" becomes the "Empty response" error.
                                // Malformed JSON throws into the outer catch and is not retried.
                                return JsonSerializer.Deserialize<BcsResponse>(await httpResponse.Content.ReadAsStringAsync())
                                    ?? new BcsResponse { RequestCommand = command, DataType = DataConnectorResponseData.Error, SerializedData = JsonSerializer.Serialize("Empty response") };
                            }
                        }
                        else
                        {
                            CompositeErrorLogger.Error(httpResponse.ReasonPhrase);

                            //hold on if there was a problem. We can try again.
                            --retryCounter;
                            if (retryCounter > 0)
                            {
                                await Task.Delay(1000 - (retryCounter * 200));
                            }
                        }
                    }
                    // Only failed responses reach this point. A successful one is disposed by its
                    // using block.
                    httpResponse?.Dispose();
                }


                // All five attempts failed, by exception or by non-success status.
                return new BcsResponse { RequestCommand = command, DataType = DataConnectorResponseData.Error, ErrorType = ErrorType.NoConnection };
            }
            catch (System.Exception ex)
            {
                CompositeErrorLogger.Error(ex);
                return new BcsResponse
                {
                    RequestCommand = command,
                    DataType = DataConnectorResponseData.Error,
                    SerializedData = JsonSerializer.Serialize(ex.Message),
                };
            }
            finally
            {
                // The gate is released on every path once access was granted, including the early
                // returns from inside the loop.
                ReleaseServerAccess();
            }
        }

        private void LogRefusal(string caller, string currentHolder)
        {
            DataConnectorClientLogger.LogRecord(new(DataConnectorLogLevel.Minimal, LoggingSource,
                DataConnectorCommunicator.DataConnectorCommandsFromBCS.None, "",
                $"'{caller}' was refused access to the data connector's http server. Current holder is: {currentHolder}"));
        }

        #region Gate

        private readonly ServerAccessGate _gate;

        /// <summary>
        /// Grants access to the data connector's http server, waiting in line if another caller
        /// holds it. See <see cref="ServerAccessGate"/>.
        /// </summary>
        public Task<bool> GetServerAccessAsync(int? timeOut = null, [CallerMemberName] string caller = "")
            => _gate.GetServerAccessAsync(timeOut, caller);

        public void ReleaseServerAccess()
            => _gate.ReleaseServerAccess();

        #endregion

        /// <summary>
        /// Explicit interface member that forwards to the base property, so both views share one
        /// timeout value.
        /// </summary>
        int IBcsDataConnectorClient.TimeOutInMilliSeconds
        {
            get => base.TimeOutInMilliSeconds;
            set => base.TimeOutInMilliSeconds = value;
        }
    }
}
