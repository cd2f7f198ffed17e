/*
 * Abstract base for clients that send commands of an enum type to the data connector. Its
 * constructor creates a logger named after the concrete client's class, with the JSON threshold at
 * Detailed. Subclasses supply connecting, the logging source, the active state and how errors and
 * method entries are logged. It implements the standard dispose pattern for subclasses to extend.
 */
namespace BellaLin.Quavovio.DataConnector.ScoringProgramClient;

/// <summary>
/// Base of the clients that send commands to the data connector.
/// </summary>
public abstract class DataConnectorClientCommandManager<TCommand> : IDisposable where TCommand : Enum
{
    protected DataConnectorClientCommandManager()
    {
        // GetType() gives the runtime subclass, so each concrete client logs under its own class
        // name.
        DataConnectorClientLogger = new DataConnectorLogCreator<TCommand>(DataConnectorLogLevel.Detailed, GetType().Name);
    }

    public abstract DataConnectorLoggingSource LoggingSource { get; }

    public abstract bool IsActive { get; }

    public DataConnectorLogCreator<TCommand> DataConnectorClientLogger { get; }

    public int TimeOutInMilliSeconds { get; set; } = 5000;

    public abstract (DataConnectorResponseData, string, ErrorType) Connect(string connectionName);

    public abstract Task<(DataConnectorResponseData, string, ErrorType)> ConnectAsync(string connectionName);

    protected abstract void LogError(Exception ex);

    protected abstract void LogMethodEntry(string entry);

    protected void LogMethodEntry(string entry, params (string name, object value)[] parameters)
    {
        // Parameters are joined as "name: value", so ("Connect", ("name", "x")) logs
        // "Connect(name: x)" and no parameters log "Connect()".
        LogMethodEntry($"{entry}({string.Join(", ", parameters.Select(p => $"{p.name}: {p.value}"))})");
    }

    /// <summary>
    /// The base holds nothing to release; subclasses override this and are reached through
    /// Dispose().
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
