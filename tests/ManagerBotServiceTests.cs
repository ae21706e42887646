/*
 * Checks the manager inside a started host with one worker: every listing has a single entry
 * matching that worker's identifier, display name and active state, and every per-id method throws
 * KeyNotFoundException for an unknown id. It also checks how the manager's default tags combine
 * with the bot's own.
 */
using static BotWorker.Tests.TestHost;

namespace BotWorker.Tests;

public class ManagerBotServiceTests
{
    [Fact]
    public async Task ManagerListsWorkersAndFindsThemById()
    {
        await using var app = await Start(new BotProbe { NextLaunch = DateTime.UtcNow.AddHours(1) });
        var manager = app.Manager();
        var id = app.Worker().Identifier;

        Assert.Equal(id, Assert.Single(await manager.GetBots()).BotId);
        Assert.Equal(id, (await manager.GetBot(id)).BotId);
        Assert.Equal("Test bot", Assert.Single(await manager.GetDisplayInfos()).Name);
        Assert.Equal(id, (await manager.GetDisplayInfos(id)).Identifier);
        Assert.Equal(id, Assert.Single(await manager.GetStateInfos()).BotId);
        Assert.True((await manager.GetStateInfos(id)).IsActive);

        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.GetBot("unknown"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.GetDisplayInfos("unknown"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.GetStateInfos("unknown"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.PatchBot("unknown", new()));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.ExcuteOnce("unknown"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => manager.KillCurrentTask("unknown"));
    }

    [Fact]
    public async Task DisplayInfosAddTheDefaultTagsUnderTheWorkersOwn()
    {
        // The probe's tags hold a=1, so the expected result is a=1, where the bot's value wins,
        // and b=2, where the default fills a missing key.
        var defaultTags = new Dictionary<string, string> { ["a"] = "0", ["b"] = "2" };
        await using var app = await Start(new BotProbe { NextLaunch = DateTime.UtcNow.AddHours(1) }, defaultTags: defaultTags);

        var tags = (await app.Manager().GetDisplayInfos(app.Worker().Identifier)).Tags!;
        Assert.Equal("1", tags["a"]);
        Assert.Equal("2", tags["b"]);
    }
}
