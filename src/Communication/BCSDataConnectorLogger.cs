/*
 * Closes the generic DataConnectorLogCreator over the DataConnectorCommandsFromBCS command type,
 * passing its log level and name unchanged to the base constructor.
 */
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;

namespace BellaLin.Quavovio.DataConnectorClasses.Communication
{
    public class BCSDataConnectorLogger : DataConnectorLogCreator<DataConnectorCommunicator.DataConnectorCommandsFromBCS>
    {
        public BCSDataConnectorLogger(DataConnectorLogLevel jsonDataLogLevel, string name) : base(jsonDataLogLevel, name)
        {
        }
    }
}
