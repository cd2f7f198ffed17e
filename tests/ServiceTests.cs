/*
 * Talks to a RunningService over HTTP, once through the provider's HTTP client and once with raw
 * posts to ApiCall. The checks show that a bad request gets an error answer and the server still
 * serves the next one.
 */
using System.Net.Http;
using System.Text.Json;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses;
using BellaLin.Quavovio.DataConnectorClasses.Communication;
using BellaLin.Quavovio3.Infrastructure.Interfaces;
using Xunit;

namespace BellaLin.Quavovio.DataConnector.Tests;

public class ServiceTests : ServiceUser
{
    [Fact]
    public async Task BcsHttpClientConnectsAndPollsTheRunningService()
    {
        await using var running = new RunningService(Service);
        var client = BcsDataConnectorClientProvider.GetClient(DataConnectorConnectionMode.Http, "club", "licence", running.BaseAddress);

        var connect = await client.ConnectAsync();
        var poll = await client.PollForInitDataAsync();

        Assert.Equal(DataConnectorResponseData.Approved, connect.DataType);
        // Without InitAsync there is no init data to poll.
        Assert.Equal(DataConnectorResponseData.NoData, poll.DataType);
    }

    [Fact]
    public async Task EmptyPostIsAnsweredWithAnErrorAndTheServerGoesOn()
    {
        await using var running = new RunningService(Service);
        // A plain HttpClient at the server's prefix can send bodies the BCS client would never
        // produce.
        using var http = new HttpClient { BaseAddress = new Uri(Service.HttpServer.Prefix) };

        var empty = await http.PostAsync(BcsDataConnectorHttpClient.ApiCall, new StringContent(""));
        var error = JsonSerializer.Deserialize<BcsResponse>(await empty.Content.ReadAsStringAsync());
        var ping = await http.PostAsync(BcsDataConnectorHttpClient.ApiCall,
            new StringContent($$"""{"Command":{{(int)DataConnectorCommunicator.DataConnectorCommandsFromBCS.Ping}},"SerializedData":"123"}"""));
        var echo = JsonSerializer.Deserialize<BcsResponse>(await ping.Content.ReadAsStringAsync());

        Assert.Equal(DataConnectorResponseData.Error, error.DataType);
        Assert.Equal(ErrorType.InvalidData, error.ErrorType);
        Assert.Equal(DataConnectorResponseData.OK, echo.DataType);
        // The echo comes back as a JSON string holding 123.
        Assert.Equal("123", JsonSerializer.Deserialize<string>(echo.SerializedData));
    }
}
