namespace BellaLin.Quavovio3.Infrastructure.Interfaces;

/// <summary>
/// How BCS reaches the data connector (None to HttpAzure), and where the data connector runs (Default to OnlineRemote).
/// </summary>
public enum DataConnectorConnectionMode
{
    None,
    Pipe,
    Http,
    HttpLocalHost,
    HttpAzure,
    Default,
    OnLocalPC,
    OnLanServer,
    OnlineRemote,
    Multiclub = OnlineRemote
}
