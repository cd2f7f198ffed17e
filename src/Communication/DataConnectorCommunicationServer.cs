/*
 * Serves requests from one kind of client over either HTTP or a named pipe. Each JSON request is
 * deserialized into TRequest, passed to the subclass's HandleRequest, and the resulting TResponse
 * is written back as JSON. The abstract base defines three hooks: HandleRequest returns a response
 * and a flag that says whether to keep reading, Respond sends a response on the current
 * connection, and WriteToConsole reports progress. The HTTP variant keeps the context it is
 * serving in a field so that Respond can answer it. The pipe variant waits for a single client,
 * then sets up a reader, a writer, a one-second connection timer and a cancellation source before
 * it starts its read loop. Empty, malformed or failing requests are answered with error responses
 * from a ResponseCreator rather than ending the loop, unless the reply cannot be delivered.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// HTTP transport: one HttpListener on a single prefix, handling requests strictly one after
/// another in RunAsync.
/// </summary>
public abstract class DataConnectorCommunicationHttpServer<
	TCommand, TRequest,	TResponse> 
	: DataConnectorCommunicationServer<TCommand, TRequest, TResponse>
	where TCommand : Enum
	where TRequest : class
	where TResponse : class, new()
{
	private readonly HttpListener _listener = new();
	private readonly string _apiCall;
	private readonly ResponseCreator<TCommand, TResponse> _cycleResponseCreator;
	private HttpListenerContext? _current;

	/// <param name="prefix">The HttpListener prefix to serve, such as 'http://localhost:5079/' or 'http://+:5781/'.</param>
	/// <param name="apiCall">The path that takes the POSTed requests.</param>
	protected DataConnectorCommunicationHttpServer(string prefix, string apiCall, ResponseCreator<TCommand, TResponse> cycleResponseCreator)
	{
		// HttpListener requires the prefix to end in '/' and throws here otherwise.
		_listener.Prefixes.Add(prefix);
		// Normalizes the api path to match the trimmed request path in ServeAsync, so "api/score/"
		// becomes "/api/score".
		_apiCall = "/" + apiCall.Trim('/');
		_cycleResponseCreator = cycleResponseCreator;
		Prefix = prefix;
	}

	public string Prefix { get; }

	public int Port => new Uri(Prefix.Replace("+", "localhost").Replace("*", "localhost")).Port;

	public virtual void Start() => _listener.Start();

	/// <summary>
	/// Serves one request at a time until the token is cancelled: GET / answers the version text, a POST to the
	/// api path is handled as a <typeparamref name="TRequest"/>.
	/// </summary>
	public async Task RunAsync(CancellationToken cancellationToken)
	{
		// Stopping the listener makes the pending GetContextAsync throw, which is how cancellation
		// ends the wait for a request.
		using var registration = cancellationToken.Register(_listener.Stop);
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				// Respond reads this field, so it must hold the context being served; because
				// serving is sequential, only one context is live at a time.
				_current = await _listener.GetContextAsync();
			}
			catch (Exception) when (cancellationToken.IsCancellationRequested)
			{
				// An exception after cancellation comes from the stopped listener; listener errors
				// without cancellation propagate out of RunAsync.
				break;
			}
			try
			{
				await ServeAsync(_current);
			}
			catch (Exception e)
			{
				WriteToConsole($"ERROR while serving {_current.Request.HttpMethod} {_current.Request.Url?.AbsolutePath}: '{e.Message}'.");
				try
				{
					// Sends a Crash error response, which can fail if ServeAsync had already
					// written to the output stream.
					Respond(_cycleResponseCreator.CreateErrorResponse(e));
				}
				catch (Exception)
				{
					// The answer was already under way, or the client is gone.
				}
			}
			finally
			{
				// Closing the response sends it to the client, including a bare 404 status when no
				// body was written.
				_current.Response.Close();
			}
		}
	}

	private async Task ServeAsync(HttpListenerContext context)
	{
		// The root path "/" trims to "", so "GET /" matches the version branch; "/api/" trims to
		// "/api".
		var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
		if (context.Request.HttpMethod == "GET" && path.Length == 0)
		{
			// The version is taken from the assembly that contains the base server type.
			var version = typeof(DataConnectorCommunicationServer<TCommand, TRequest, TResponse>).Assembly.GetName().Version;
			Write(context, "text/plain", $"Quavovio dataconnector service version {version}");
			return;
		}
		if (context.Request.HttpMethod != "POST" || path != _apiCall)
		{
			// Any other method or path gets a 404 with an empty body.
			context.Response.StatusCode = (int)HttpStatusCode.NotFound;
			return;
		}
		// Decodes the body with the encoding the client declared for its request.
		using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
		var body = await reader.ReadToEndAsync();
		if (string.IsNullOrWhiteSpace(body))
		{
			Respond(_cycleResponseCreator.CreateErrorResponse(ErrorType.InvalidData, "Empty request."));
			return;
		}
		TRequest? request;
		try
		{
			request = JsonSerializer.Deserialize<TRequest>(body);
		}
		catch (Exception e)
		{
			Respond(_cycleResponseCreator.CreateErrorResponse(e));
			return;
		}
		// A body that deserializes to null, such as the JSON text null, gets InvalidData; the
		// continueReading flag from HandleRequest is not used because each HTTP request is a
		// separate exchange.
		Respond(request == null
			? _cycleResponseCreator.CreateErrorResponse(ErrorType.InvalidData, $"Failed to deserialize the received data to a {typeof(TRequest).Name}.")
			: (await HandleRequest(request)).response);
	}

	protected override bool Respond(TResponse response)
	{
		// Null only before the first request has been accepted.
		if (_current == null)
		{
			return false;
		}
		Write(_current, "application/json", JsonSerializer.Serialize(response));
		return true;
	}

	private static void Write(HttpListenerContext context, string contentType, string text)
	{
		// ContentLength64 is the UTF-8 byte count rather than the string length, so non-ASCII text
		// is sent in full.
		var bytes = Encoding.UTF8.GetBytes(text);
		context.Response.ContentType = contentType + "; charset=utf-8";
		context.Response.ContentLength64 = bytes.Length;
		context.Response.OutputStream.Write(bytes);
	}
}

/// <summary>
/// Named-pipe transport for a single client; once the client leaves or asks to stop, the instance
/// is disposed and cannot serve again.
/// </summary>
internal abstract class DataConnectorCommunicationPipeServer<TCommand, TRequest, TResponse>
	: DataConnectorCommunicationServer<TCommand, TRequest, TResponse>
	, IDisposable
	where TCommand : Enum
	where TRequest : class
	where TResponse : class, new()
{
	protected static readonly DataConnectorLogCreator<TCommand> DataConnectorLogger = new DataConnectorLogCreator<TCommand>(DataConnectorLogLevel.Error, "DataConnectorLogger");
	private CancellationTokenSource? _cancellationTokenSource;
	private readonly NamedPipeServerStream _server;
	private StreamReader? _reader;
	private StreamWriter? _writer;
	private System.Timers.Timer? _connectionTimer;
	private bool _disposedValue;
	private readonly ResponseCreator<TCommand, TResponse> _cycleResponseCreator;
	private bool _hasDisconnectionBeenReported;

	public DataConnectorCommunicationPipeServer(string pipeName, string name, DataConnectorLoggingSource loggingSource, ResponseCreator<TCommand, TResponse> cycleResponseCreator)
	{
		this._cycleResponseCreator = cycleResponseCreator;
		if (string.IsNullOrWhiteSpace(pipeName))
		{
			throw new ArgumentNullException($"No pipe name specified.");
		}
		this.LoggingSource = loggingSource;
		DataConnectorLogger.LogRecord(new DataConnectorLogCreator<TCommand>.DataConnectorLogRecord(DataConnectorLogLevel.Info, this.LoggingSource, default, "", $"Pipe '{pipeName}' will be created"));
		// Grants read/write access to the built-in Users group, so processes running as ordinary
		// users can open the pipe.
		var security = new PipeSecurity();
		security.AddAccessRule(new PipeAccessRule(
			new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
			PipeAccessRights.ReadWrite,
			System.Security.AccessControl.AccessControlType.Allow));
		// Allows one server instance in message mode with asynchronous I/O; creating a second
		// server with the same name fails while this one exists.
		this._server = NamedPipeServerStreamConstructors.New(
		pipeName: pipeName,
		direction: PipeDirection.InOut,
		maxNumberOfServerInstances: 1,
		transmissionMode: PipeTransmissionMode.Message,
		options: PipeOptions.Asynchronous | PipeOptions.WriteThrough,
		inBufferSize: 0,
		outBufferSize: 0,
		pipeSecurity: security);
		this.Name = name;
	}

	protected string Name { get; }
	protected DataConnectorLoggingSource LoggingSource { get; private set; }
	protected NamedPipeServerStream Server => _server;
	protected StreamReader? Reader => _reader;
	protected StreamWriter? Writer => _writer;
	protected CancellationTokenSource? CancellationTokenSource => _cancellationTokenSource;

	protected void InitializePipeCommunication()
	{
		if (_server == null) { throw new NullReferenceException(nameof(_server)); }

		// The reader and writer share the pipe stream; AutoFlush pushes each response out as soon
		// as it is written.
		this._reader = new StreamReader(_server);
		this._writer = new StreamWriter(_server) { AutoFlush = true };
	}

	protected void InitializePipeConnectionTimer()
	{
		// Elapsed fires every 1000 ms on a thread-pool thread to check whether the client is still
		// connected.
		this._connectionTimer = new System.Timers.Timer(1000);
		this._connectionTimer.Elapsed += CheckClientConnection;
		this._connectionTimer.Start();
	}

	protected void InitializePipeCancellationSource()
	{
		this._cancellationTokenSource = new CancellationTokenSource();
	}
	protected async Task RunPipeCycleAsync(string cycleName)
	{
		try
		{
            WriteToConsole($"Waiting for {this.Name} @{DateTime.Now.ToLongTimeString()}...");
            // Blocks the calling thread until a client connects.
            this.Server.WaitForConnection();
			WriteToConsole($"{this.Name} connected @{DateTime.Now.ToLongTimeString()}.");
			DataConnectorLogger.LogRecord(new DataConnectorLogCreator<TCommand>.DataConnectorLogRecord(DataConnectorLogLevel.Info, this.LoggingSource, default, "", $"{this.Name} connected"));
			// The reader and writer need a connected pipe, and the cancellation source must exist
			// before the loop reads its token.
			this.InitializePipeCommunication();
			this.InitializePipeConnectionTimer();
			this.InitializePipeCancellationSource();
		}
		catch (Exception e)
		{
			// A failure here is logged and ends the cycle before any reading takes place.
			WriteToConsole($"ERROR in {cycleName} before reading loop: '{e.Message}'.");
			DataConnectorLogger.LogError(e, LoggingSource);
			return;
		}

		bool continueReading = true;
		while (continueReading)
        {
			if (this.Server == null) { throw new NullReferenceException($"The {nameof(this.Server)} must be initialized before running the {cycleName}."); }
			string? request;
			try
			{
				// Each request is one line of JSON; CheckClientConnection cancels this token when
				// the pipe drops.
				request = await this.Reader!.ReadLineAsync(this.CancellationTokenSource!.Token);
			}
			catch (OperationCanceledException ex)
			{
                WriteToConsole($"{this.Name} server reading loop cancelled.");
                DataConnectorLogger.LogWarning(ex, LoggingSource);
                // Disposing frees the pipe, so this instance cannot run another cycle.
                this.Dispose();
                break;
			}
			catch (Exception ex)
			{
				WriteToConsole($"ERROR in reading loop for {this.Name}: '{ex.Message}'."); 
                DataConnectorLogger.LogWarning(ex, LoggingSource);
				this.Dispose();
				break;
			}
			// Null, which ReadLineAsync returns at end of stream, is treated like an empty line:
			// an error reply is attempted, and if Respond returns false the client is taken to be
			// gone.
			if (string.IsNullOrWhiteSpace(request))
			{
				if (this.Respond(this._cycleResponseCreator.CreateErrorResponse(ErrorType.InvalidData, "Empty request.")))
				{
					continue;
				}
				else
				{
					ReportClientDied();
					break;
				}
			}
			TRequest? deserializedRequest;
			try
			{
				deserializedRequest = JsonSerializer.Deserialize<TRequest>(request);
			}
			catch (Exception e)
			{
				// The reply carries the exception message, while the log gets a generic message.
				DataConnectorLogger.LogError(new Exception($"Failed to deserialize the received data to a {typeof(TRequest).Name}."), LoggingSource);
				if (!this.Respond(_cycleResponseCreator.CreateErrorResponse(e)))
				{
					this.ReportClientDied();
					break;
				}
				continue;
			}
			if (deserializedRequest == null)
			{
				string message = $"Failed to deserialize the received data to a {typeof(TRequest).Name}.";
				DataConnectorLogger.LogError(new Exception(message), LoggingSource);
				if (this.Respond(this._cycleResponseCreator.CreateErrorResponse(ErrorType.InvalidData, message)))
				{
					continue;
				}
				else
				{
					this.ReportClientDied();
					break;
				}
			}
			try
			{
				(TResponse response, continueReading) = await HandleRequest(deserializedRequest);
				this.Respond(response);
				if (!continueReading)
				{
                    this.Dispose();
                }
			}
			catch (Exception e)
            {
                // A handler failure is answered with a Crash response, and the loop goes on to the
                // next line.
                DataConnectorLogger.LogError(e, LoggingSource);
                this.Respond(_cycleResponseCreator.CreateErrorResponse(e));
            }
		}
	}

	private void ReportClientDied()
	{
		WriteToConsole( $"{this.Name} seemingly died.");
        DataConnectorLogger.LogWarning(new Exception($"{this.Name} seemingly died."), LoggingSource);
		this.Dispose();
	}

	private void CheckClientConnection(object? sender, ElapsedEventArgs e)
	{
		if (this._server == null) { return; }

		if (this._server.IsConnected) { return; }

		// This flag makes the cancellation happen only once, even though the timer keeps firing.
		if (this._hasDisconnectionBeenReported) { return; }

		WriteToConsole($"{this.Name} disconnected @{DateTime.Now.ToLongTimeString()}.");
		this._hasDisconnectionBeenReported = true;
		// Cancelling wakes the ReadLineAsync in RunPipeCycleAsync, which then disposes the server.
		this._cancellationTokenSource?.Cancel();
		WriteToConsole($"Reading from the pipe for {this.Name} cancelled.");
	}

	private void Dispose(bool disposing)
	{
		// This guard makes repeated Dispose calls from the several exit paths harmless.
		if (!this._disposedValue)
		{
			if (disposing && _server != null)
			{
				this._connectionTimer?.Dispose();
				this._cancellationTokenSource?.Dispose();
				this._server.Dispose();
				this._server.Close();
				if (this._writer != null)
				{
					// Errors from disposing the writer and reader are swallowed, because the pipe
					// under them has already been disposed.
					try
					{
						this._writer.Dispose();
					}
					catch { }
				}
				if (this._reader != null)
				{
					try
					{
						this._reader.Dispose();
					}
					catch { }
				}
			}
			this._disposedValue = true;
		}
	}

	public virtual void Dispose()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}

/// <summary>
/// Contract shared by both transports: a handler that turns a request into a response and a
/// continue flag, a sender, and console output.
/// </summary>
public abstract class DataConnectorCommunicationServer<
	TCommand, TRequest, TResponse> 
	where TCommand : Enum
	where TRequest : class
	where TResponse : class, new()
{
	protected abstract Task<(TResponse response, bool continueReading)> HandleRequest(TRequest request);
	protected abstract bool Respond(TResponse response);
	protected abstract void WriteToConsole(string message);
}
