using System.Net.Http;
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using Xunit;

namespace BellaLin.Quavovio.DataConnector.Tests;

public class ServiceTests
{
    [Fact]
    public async Task BcsHttpClientConnectsAndPollsTheRunningService()
    {
        var service = TestService.Create();
        using var stop = new CancellationTokenSource();
        var running = service.RunAsync(stop.Token);
        var client = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Http, "club", "licence",
            $"http://127.0.0.1:{service.HttpServer.Port}");

        var connect = await client.ConnectAsync();
        var poll = await client.PollForInitDataAsync();

        Assert.Equal(DataConnectorResponseData.Approved, connect.DataType);
        Assert.Equal(DataConnectorResponseData.NoData, poll.DataType);
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task EmptyPostIsAnsweredWithAnErrorAndTheServerGoesOn()
    {
        var service = TestService.Create();
        using var stop = new CancellationTokenSource();
        var running = service.RunAsync(stop.Token);
        using var http = new HttpClient { BaseAddress = new Uri(service.HttpServer.Prefix) };

        var empty = await http.PostAsync(BcsDataConnectorHttpClient.ApiCall, new StringContent(""));
        var error = JsonSerializer.Deserialize<BcsResponse>(await empty.Content.ReadAsStringAsync());
        var ping = await http.PostAsync(BcsDataConnectorHttpClient.ApiCall,
            new StringContent($$"""{"Command":{{(int)DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping}},"SerializedData":"123"}"""));
        var echo = JsonSerializer.Deserialize<BcsResponse>(await ping.Content.ReadAsStringAsync());

        Assert.Equal(DataConnectorResponseData.Error, error.DataType);
        Assert.Equal(ErrorType.InvalidData, error.ErrorType);
        Assert.Equal(DataConnectorResponseData.OK, echo.DataType);
        Assert.Equal("123", JsonSerializer.Deserialize<string>(echo.SerializedData));
        stop.Cancel();
        await running;
    }
}
