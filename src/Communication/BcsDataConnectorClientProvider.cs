using BellaLin.Quavovio3.Infrastructure.Interfaces;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication
{
    /// <summary>
    /// Hands out the BCS ↔ data connector client matching the Connection Type chosen in BCS
    /// (<see cref="DataConnectorConnectionMode"/>). Lives here — not in Quavovio3.Infrastructure —
    /// because the concrete clients (pipe, http) sit on top of Quavovio3.Infrastructure.
    /// </summary>
    public static class BcsDataConnectorClientProvider
    {
        /// <param name="httpBaseAddress">
        /// Base address of a data connector host, used for <see cref="DataConnectorConnectionMode.Http"/>{LAN}.
        /// </param>
        public static IBcsDataConnectorClient GetClient(DataConnectorConnectionMode connectionType, string clubId, string licenceKey,
            string httpBaseAddress = null) => connectionType switch
            {
                DataConnectorConnectionMode.Pipe => BcsDataConnectorPipeClient.Instance,
                DataConnectorConnectionMode.Http => CreateHttpLanClient(clubId, licenceKey, httpBaseAddress),
                DataConnectorConnectionMode.HttpLocalHost => BcsDataConnectorHttpClient.Instance(clubId, licenceKey, useLocalHost: true),
                DataConnectorConnectionMode.HttpAzure => BcsDataConnectorHttpClient.Instance(clubId, licenceKey, useLocalHost: false),
                DataConnectorConnectionMode.None => new EmptyBcsDataConnectorClient(),
                _ => throw new System.NotImplementedException()
            };

        /// <summary>
        /// Instance clears any earlier base address, so the address is set only after Instance
        /// returns. A null or blank address falls back to the localhost url discovered from the
        /// registry. A value that is not an absolute http or https url throws ArgumentException.
        /// </summary>
        private static BcsDataConnectorHttpClient CreateHttpLanClient(string clubId, string licenceKey, string httpBaseAddress)
        {
            // useLocalHost only feeds the obsolete UseLocalHost members. The url actually used
            // comes from BaseAddress.
            BcsDataConnectorHttpClient client = BcsDataConnectorHttpClient.Instance(clubId, licenceKey, useLocalHost: false);
            // Pipe and http modes hand back shared process-wide instances, so this address also
            // replaces the one every earlier holder of the http client sees.
            client.BaseAddress = httpBaseAddress;
            return client;
        }
    }
}
