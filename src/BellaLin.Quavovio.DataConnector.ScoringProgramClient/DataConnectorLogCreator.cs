/*
 * Turns data connector log records into a header line plus optional JSON data and writes them to a
 * logger of a given name. LogRecord builds its text with the request-style header, so error
 * records are also labelled "request". Error-level records go to Error, followed by their
 * exception if one is set. Every other level goes to Debug. The JSON part is written only when the
 * record's level is at or above the threshold fixed in the constructor. Warnings skip this
 * formatting and are written as a single line.
 */
using System.Text.Json;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;

namespace BellaLin.Quavovio.DataConnector.ScoringProgramClient;

/// <summary>
/// Writes the data connector's log records to the NLog logger of the given name. The JSON data of a record is only
/// written when the record's level is at least <c>jsonDataLogLevel</c>.
/// </summary>
public class DataConnectorLogCreator<TCommand> where TCommand : Enum
{
    /// <summary>
    /// Compared by enum order in JsonFor: a record below this level is logged without its JSON
    /// data.
    /// </summary>
    private readonly DataConnectorLogLevel _jsonDataLogLevel;
    private readonly ILoggingService _logger;

    public DataConnectorLogCreator(DataConnectorLogLevel jsonDataLogLevel, string name)
    {
        _jsonDataLogLevel = jsonDataLogLevel;
        _logger = LoggingProvider.GetLogger(name);
    }

    public class DataConnectorLogRecord
    {
        public DataConnectorLogRecord(DataConnectorLogLevel logLevel, DataConnectorLoggingSource loggingSource, TCommand command,
            string dataType, string message, Exception exception = null)
        {
            LogLevel = logLevel;
            LoggingSource = loggingSource;
            Command = command;
            DataType = dataType;
            Message = message;
            Exception = exception;
        }

        public DataConnectorLogLevel LogLevel { get; }
        public DataConnectorLoggingSource LoggingSource { get; }
        public TCommand Command { get; }
        public string DataType { get; }
        public string Message { get; }
        public Exception Exception { get; }

        /// <summary>
        /// The JSON indented for reading; text that is no JSON is returned as it is.
        /// </summary>
        public static string HumanReadableJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                // Null becomes an empty string; whitespace-only text is returned as it is.
                return json ?? "";
            }
            try
            {
                // The parsed document is disposed once it has been re-serialized with indentation.
                using var document = JsonDocument.Parse(json);
                return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (JsonException)
            {
                // Text that does not parse as JSON is returned unchanged rather than throwing.
                return json;
            }
        }
    }

    public void LogRecord(DataConnectorLogRecord record)
    {
        var (header, json) = CreateRequestLogContent(record);
        // Without JSON the header stands alone; otherwise the JSON follows on its own line.
        var text = json.Length == 0 ? header : header + Environment.NewLine + json;
        if (record.LogLevel == DataConnectorLogLevel.Error)
        {
            _logger.Error(text);
            if (record.Exception != null)
            {
                // The exception object is logged as a second entry after the text.
                _logger.Error(record.Exception);
            }
        }
        else
        {
            _logger.Debug(text);
        }
    }

    public void LogError(Exception exception, DataConnectorLoggingSource loggingSource)
    {
        // default(TCommand) fills the command slot and DataType is empty, so the text is only the
        // header with the exception message.
        LogRecord(new DataConnectorLogRecord(DataConnectorLogLevel.Error, loggingSource, default, "", exception.Message, exception));
    }

    public void LogWarning(Exception exception, DataConnectorLoggingSource loggingSource)
    {
        // Only the source and message are written; the exception object and any JSON are not.
        _logger.Warn($"{loggingSource}: {exception.Message}");
    }

    public (string, string) CreateRequestLogContent(DataConnectorLogRecord record, int? eventQueueItemId = null)
    {
        // Example: source S, command C, queue item 7 and message m give "S request C (queue item
        // 7): m".
        var header = $"{record.LoggingSource} request {record.Command}{QueueItemText(eventQueueItemId)}: {record.Message}";
        return (header, JsonFor(record));
    }

    public (string, string) CreateResponseLogContent(DataConnectorLogRecord record, DataConnectorResponseData dataType, ErrorType errorType,
        int? eventQueueItemId)
    {
        // Same layout as the request header, with the response's data type and error type added
        // after the command, e.g. "S response C D/E: m".
        var header = $"{record.LoggingSource} response {record.Command} {dataType}/{errorType}{QueueItemText(eventQueueItemId)}: {record.Message}";
        return (header, JsonFor(record));
    }

    /// <summary>
    /// A null id adds nothing to the header.
    /// </summary>
    private static string QueueItemText(int? eventQueueItemId) => eventQueueItemId.HasValue ? $" (queue item {eventQueueItemId})" : "";

    /// <summary>
    /// A null DataType yields an empty string, which LogRecord treats as no JSON.
    /// </summary>
    private string JsonFor(DataConnectorLogRecord record) => record.LogLevel >= _jsonDataLogLevel ? record.DataType ?? "" : "";
}

public class ScoringProgramDataConnectorLogCreator : DataConnectorLogCreator<ScoringProgramDataConnectorCommands>
{
    public ScoringProgramDataConnectorLogCreator(DataConnectorLogLevel jsonDataLogLevel, string name) : base(jsonDataLogLevel, name)
    {
    }
}
