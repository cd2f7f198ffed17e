using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using System.Text.Json;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// A named-pipe server for one client at a time (BCS or the scoring program), handing its requests to that side's
/// request handler and answering each with one JSON line.
/// </summary>
internal sealed class RequestHandlerPipeServer<TCommand, TRequest, TResponse>
    : DataConnectorCommunicationPipeServer<TCommand, TRequest, TResponse>
    where TCommand : Enum
    where TRequest : class
    where TResponse : class, new()
{
    /// <summary>
    /// Supplies the request handling and the logging source; the base class runs the pipe cycle.
    /// </summary>
    private readonly RequestHandler<TCommand, TRequest, TResponse> _handler;
    private readonly Action<string> _writeToConsole;

    public RequestHandlerPipeServer(string pipeName, string name, RequestHandler<TCommand, TRequest, TResponse> handler,
        ResponseCreator<TCommand, TResponse> cycleResponseCreator, Action<string> writeToConsole)
        : base(pipeName, name, handler.LoggingSource, cycleResponseCreator)
    {
        _handler = handler;
        _writeToConsole = writeToConsole;
    }

    /// <summary>
    /// Waits for the client and serves it until it disconnects.
    /// </summary>
    public Task RunAsync() => RunPipeCycleAsync(Name);

    /// <summary>
    /// The flag returned with the response tells the base class whether to keep reading from this
    /// client.
    /// </summary>
    protected override Task<(TResponse response, bool continueReading)> HandleRequest(TRequest request) => _handler.HandleRequest(request);

    protected override bool Respond(TResponse response)
    {
        try
        {
            // Default serializer output is not indented and escapes line breaks inside strings, so
            // each response is exactly one line.
            Writer!.WriteLine(JsonSerializer.Serialize(response));
            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // A broken or disposed pipe is reported as false instead of an exception, as the
            // client is no longer there to answer.
            return false;
        }
    }

    protected override void WriteToConsole(string message) => _writeToConsole(message);
}
