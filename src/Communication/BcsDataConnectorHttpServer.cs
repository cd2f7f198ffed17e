using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using Microsoft.Win32;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication;

/// <summary>
/// Serves BCS's <see cref="BcsDataConnectorHttpClient"/>: its requests go to the <see cref="BcsRequestHandler"/>.
/// </summary>
public class BcsDataConnectorHttpServer
    : DataConnectorCommunicationHttpServer<DataConnectorCommunicator.DataConnectorCommandsFromBCS, BcsRequest, BcsResponse>
{
    private readonly BcsRequestHandler _handler;

    public BcsDataConnectorHttpServer(string prefix, BcsRequestHandler handler)
        : base(prefix, BcsDataConnectorHttpClient.ApiCall,
            new BcsResponseCreator("", DataConnectorCommunicator.DataConnectorCommandsFromBCS.None, DataConnectorResponseData.Error))
    {
        _handler = handler;
    }

    /// <summary>
    /// Starts listening and, where the registry exists, publishes the port, the binding and this process for the clients.
    /// </summary>
    public override void Start()
    {
        // Publishing follows Start, so clients see the values only once the listener has started.
        // If Start throws, nothing is published.
        base.Start();
        // The registry exists only on Windows. Elsewhere nothing is published and clients fall
        // back to LocalHostUrl.
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(BcsDataConnectorHttpClient.DataConnectorPublicationRegistryKey);
            // Written as DWord because readers accept only an int port. Any other value kind would
            // be ignored.
            key.SetValue(BcsDataConnectorHttpClient.PublishedHttpPortValueName, Port, RegistryValueKind.DWord);
            key.SetValue(BcsDataConnectorHttpClient.PublishedHttpBindingValueName, Prefix);
            // The pid lets readers ignore this publication once the process is gone, even though
            // the values stay in the registry.
            key.SetValue(BcsDataConnectorHttpClient.PublishedProcessIdValueName, Environment.ProcessId, RegistryValueKind.DWord);
        }
    }

    protected override Task<(BcsResponse response, bool continueReading)> HandleRequest(BcsRequest request) => _handler.HandleRequest(request);

    protected override void WriteToConsole(string message) => _handler.WriteToConsole(message);
}
