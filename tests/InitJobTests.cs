using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Data;
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
using Xunit;
using static BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;

namespace BellaLin.Quavovio.DataConnector.Tests;

public class InitJobTests
{
    [Fact]
    public async Task InitReachesBcsAndIsAccepted()
    {
        var service = TestService.Create();

        var (init, _) = await service.ScoringProgramRequestHandler.HandleRequest(
            TestEvent.ScoringProgramRequest(ScoringProgramDataConnectorCommands.Init, TestEvent.Init()));
        var (poll, _) = await service.BcsRequestHandler.HandleRequest(TestEvent.BcsRequest(DataConnectorCommandsFromBCS.PollInitData, "", ""));
        var (accept, _) = await service.BcsRequestHandler.HandleRequest(
            TestEvent.BcsRequest(DataConnectorCommandsFromBCS.AcceptInitData, poll.LastQueueItemId, ""));
        var (pollAgain, _) = await service.BcsRequestHandler.HandleRequest(TestEvent.BcsRequest(DataConnectorCommandsFromBCS.PollInitData, "", ""));

        Assert.True(init.DataType == DataConnectorResponseData.OK, init.SerializedData);
        Assert.Equal(DataConnectorResponseData.InitDTO, poll.DataType);
        Assert.True(poll.LastQueueItemId > 0);
        Assert.Equal(TestEvent.EventGuid, JsonSerializer.Deserialize<InitDTO>(poll.SerializedData).EventGuid);
        Assert.Equal(DataConnectorResponseData.OK, accept.DataType);
        Assert.Equal(DataConnectorResponseData.NoData, pollAgain.DataType);
        using var context = new SqliteDataConnectorContext();
        Assert.NotNull(await context.GetMovementValidationData(TestEvent.SessionGuid, TestEvent.Letters));
        Assert.Equal(2, (await context.GetPlayerNumbers(TestEvent.SessionGuid)).Count);
    }
}
