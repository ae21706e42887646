/*
 * Drives one hosted worker end to end through BotWorkerApiHelper, aimed at this host's own Kestrel
 * address, next to a second back end where nothing answers. The test expects GetBots to merge the
 * live worker with a CommunicationError entry named after the dead back end, the per-id calls to
 * reach the bot, and an unknown id to give 404 with the manager's message.
 */
using System.Net;
using BotWorker.Models.Config;
using BotWorker.Models.Dto;
using Microsoft.Extensions.DependencyInjection;
using static BotWorker.Tests.TestHost;

namespace BotWorker.Tests;

public class BotWorkerApiHelperTests
{
    [Fact]
    public async Task HelperDrivesTheWorkerOverHttpAndReportsADeadEndpoint()
    {
        // With the next launch an hour away, only ExcuteOnceBot starts the job, which then waits
        // until it is cancelled.
        var probe = new BotProbe
        {
            NextLaunch = DateTime.UtcNow.AddHours(1),
            Job = token => Task.Delay(Timeout.Infinite, token)
        };
        await using var app = await Start(probe);
        var id = app.Worker().Identifier;
        var url = app.Urls.Single();
        var helper = app.Services.GetRequiredService<BotWorkerApiHelper>();
        helper.RegisterApi(new ApiInfo { Name = "local", Url = url, ApiKey = "key" });
        // Nothing answers here, so the helper records an HttpRequestException for this entry while
        // the other keeps working.
        helper.RegisterApi(new ApiInfo { Name = "down", Url = "http://127.0.0.1:1" });

        var bots = (await helper.GetBots()).ToList();
        Assert.Contains(bots, bot => bot.BotId == id && bot.ErrorStatus == EErrorStatus.NoError);
        Assert.Contains(bots, bot => bot.BotId == "down" && bot.ErrorStatus == EErrorStatus.CommunicationError);
        Assert.IsType<HttpRequestException>(helper.GetError("down"));

        Assert.Equal(id, (await helper.GetBot(id))?.BotId);
        Assert.Equal("Test bot", (await helper.GetBotDisplayInfos(id))?.Name);
        Assert.True((await helper.GetBotStateInfos(id))?.IsActive);

        // Both fields must arrive unchanged in the bot's latest patch after the JSON round trip.
        await helper.PatchBot(id, new BotPatchData { MetaDataJson = "meta", WaitingTime = TimeSpan.FromSeconds(3) });
        await helper.ExcuteOnceBot(id);
        await Until(() => helper.GetBot(id).Result?.RunningStatus == ERunningStatus.Running);
        Assert.Equal("meta", probe.Patches.Last().MetaDataJson);
        Assert.Equal(TimeSpan.FromSeconds(3), probe.Patches.Last().WaitingTime);

        await helper.KillCurrentTaskBot(id);
        // Cancelling surfaces in the bot as a TaskCanceledException from the infinite delay, which
        // the type test accepts as OperationCanceledException.
        await Until(() => probe.Catched is OperationCanceledException);
        Assert.Null(helper.GetError("local"));

        var response = await new HttpClient().GetAsync(url + "/api/BotWorker/unknown");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("BotWorker unknown not found", await response.Content.ReadAsStringAsync());
    }
}
