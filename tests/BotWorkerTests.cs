/*
 * Exercises BotWorker<TestBot> in a running host through the shared probe. The tests cover
 * registration with the manager, a due job run with its success recorded, failures reaching
 * ExceptionCatched, retry types of the bot or the manager turning a pass error non-blocking,
 * patches merged between passes, run-now and cancel, and host shutdown cancelling the job. Each
 * test polls with Until instead of sleeping for a fixed time.
 */
using BotWorker.Models.Dto;
using static BotWorker.Tests.TestHost;

namespace BotWorker.Tests;

public class BotWorkerTests
{
    [Fact]
    public async Task HostedWorkerRegistersRunsTheDueJobAndRecordsLastSuccess()
    {
        var runs = 0;
        // NextLaunch keeps its MinValue default, so the job is due at once; the counter is
        // incremented atomically on the worker's side.
        var probe = new BotProbe { Job = _ => Task.FromResult(Interlocked.Increment(ref runs)) };
        await using var app = await Start(probe);

        Assert.Equal(app.Worker().Identifier, Assert.Single(await app.Manager().GetBots()).BotId);
        await Until(() => probe.LastSucces != null);
        Assert.True(runs >= 1);
    }

    [Fact]
    public async Task FailingJobReachesExceptionCatchedAndWorkerShowsTheBotsErrorStatus()
    {
        // TestBot.ExceptionCatched stores the exception and sets Critical, which the worker's own
        // ErrorStatus is expected to show.
        var probe = new BotProbe { Job = _ => throw new InvalidOperationException("job failed") };
        await using var app = await Start(probe);

        await Until(() => app.Worker().ErrorStatus == EErrorStatus.Critical);
        Assert.Equal("job failed", probe.Catched?.Message);
        Assert.Null(probe.LastSucces);
        app.Worker().KillCurrentTask();
    }

    /// <summary>
    /// Row one: FileNotFoundException derives from the bot's IOException, so NonBlocking. Row two:
    /// the manager's TimeoutException matches, so NonBlocking. Row three: InvalidOperationException
    /// matches neither list, so Critical.
    /// </summary>
    [Theory]
    [InlineData(typeof(IOException), null, typeof(FileNotFoundException), EErrorStatus.NonBlocking)]
    [InlineData(null, typeof(TimeoutException), typeof(TimeoutException), EErrorStatus.NonBlocking)]
    [InlineData(typeof(IOException), typeof(TimeoutException), typeof(InvalidOperationException), EErrorStatus.Critical)]
    public async Task PassExceptionIsNonBlockingOnlyForARetryTypeOfTheBotOrTheManager(
        Type? botRetryType, Type? managerRetryType, Type thrown, EErrorStatus expected)
    {
        // PassException makes GetNextLaunch fault, so the error arises while scheduling the pass
        // rather than inside Execute.
        var probe = new BotProbe
        {
            RetryTypes = botRetryType == null ? [] : [botRetryType],
            PassException = (Exception)Activator.CreateInstance(thrown, "pass failed")!
        };
        await using var app = await Start(probe, managerRetryType == null ? [] : [managerRetryType]);

        await Until(() => app.Worker().ErrorStatus == expected);
        // Only the Critical case is expected to expose the message in ExceptionDetails; a retried
        // error leaves it null.
        if (expected == EErrorStatus.Critical)
            await Until(() => app.Worker().GetBotStateInfos()!.ExceptionDetails?.StartsWith("pass failed") == true);
        else
            Assert.Null(app.Worker().GetBotStateInfos()!.ExceptionDetails);
    }

    [Fact]
    public async Task PatchesBetweenPassesMergeFieldByFieldIntoTheNextPass()
    {
        var probe = new BotProbe { NextLaunch = DateTime.UtcNow.AddHours(1) };
        await using var app = await Start(probe);
        var id = app.Worker().Identifier;

        // The second patch leaves IsActive null, so the bot should still get false from the first,
        // 7 seconds overriding 5, and the new MetaDataJson.
        await app.Manager().PatchBot(id, new BotPatchData { IsActive = false, WaitingTime = TimeSpan.FromSeconds(5) });
        await app.Manager().PatchBot(id, new BotPatchData { WaitingTime = TimeSpan.FromSeconds(7), MetaDataJson = "{}" });
        await app.Manager().ExcuteOnce(id);

        // Two entries means the startup pass's patch plus a single merged patch, not one entry per
        // PatchBot call.
        await Until(() => probe.Patches.Count == 2);
        var patch = probe.Patches.Last();
        Assert.False(patch.IsActive);
        Assert.Equal(TimeSpan.FromSeconds(7), patch.WaitingTime);
        Assert.Equal("{}", patch.MetaDataJson);
        // No patch set FailCount, so the merge must keep it null.
        Assert.Null(patch.FailCount);
    }

    [Fact]
    public async Task ExcuteOnceRunsAFarJobNowAndKillCurrentTaskCancelsIt()
    {
        // The far launch time keeps the worker idle until ExcuteOnce, and the job only ends
        // through its token.
        var probe = new BotProbe
        {
            NextLaunch = DateTime.UtcNow.AddHours(1),
            Job = token => Task.Delay(Timeout.Infinite, token)
        };
        await using var app = await Start(probe);
        var id = app.Worker().Identifier;

        await app.Manager().ExcuteOnce(id);
        await Until(() => app.Manager().GetBot(id).Result.RunningStatus == ERunningStatus.Running);

        await app.Manager().KillCurrentTask(id);
        await Until(() => probe.Catched is OperationCanceledException);
    }

    [Fact]
    public async Task HostStopCancelsTheRunningJob()
    {
        var probe = new BotProbe { Job = token => Task.Delay(Timeout.Infinite, token) };
        await using var app = await Start(probe);
        await Until(() => app.Worker().GetRunningStatus().Result == ERunningStatus.Running);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The assertion runs right after StopAsync, so the job's cancellation must reach
        // ExceptionCatched before the stop completes, within five seconds.
        await app.StopAsync(timeout.Token);
        Assert.IsAssignableFrom<OperationCanceledException>(probe.Catched);
    }
}
