/*
 * BotProbe holds each test's inputs and what the bot records, TestBot is the IBotService that
 * reads and writes it, and TestHost builds a host wired like the example, with helpers to fetch
 * the worker and manager and to poll a condition. The probe is a singleton, so every TestBot the
 * worker resolves shares it; tests set its fields first and read Patches, LastSucces and Catched
 * afterwards.
 */
using System.Collections.Concurrent;
using BotWorker.Abstractions.IServices;
using BotWorker.Controllers;
using BotWorker.Extents;
using BotWorker.Models.Dto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BotWorker.Tests;

/// <summary>
/// What the test bot reads and records; one per host, since the worker creates the bot anew on each pass.
/// </summary>
public class BotProbe
{
    /// <summary>
    /// Returned by GetNextLaunch; MinValue lies in the past so the job is due at once, and tests
    /// that must control the start set it an hour ahead.
    /// </summary>
    public DateTime NextLaunch = DateTime.MinValue;
    public Func<CancellationToken, Task> Job = _ => Task.CompletedTask;
    /// <summary>
    /// When set, GetNextLaunch faults with this exception instead of returning NextLaunch.
    /// </summary>
    public Exception? PassException;
    public Type[] RetryTypes = [];
    public Dictionary<string, string> Tags = new() { ["a"] = "1" };
    public BotStateInfos StateInfos = new() { IsActive = true };
    public EErrorStatus ErrorStatus;
    public DateTime? LastSucces;
    public Exception? Catched;
    /// <summary>
    /// A concurrent queue because the worker's side enqueues while the test thread reads Count and
    /// Last.
    /// </summary>
    public ConcurrentQueue<BotPatchData> Patches = new();
}

public class TestBot(BotProbe probe) : IBotService
{
    public IEnumerable<Type> TypeRetryExceptions => probe.RetryTypes;
    public string DisplayName => "Test bot";
    public Dictionary<string, string> Tags => probe.Tags;
    public Task<BotStateInfos> GetBotStateInfos() => Task.FromResult(probe.StateInfos);

    public Task Patch(BotPatchData patchData)
    {
        probe.Patches.Enqueue(patchData);
        return Task.CompletedTask;
    }

    public Task<EErrorStatus> GetErrorStatus() => Task.FromResult(probe.ErrorStatus);
    public Task<DateTime?> GetLastSucces() => Task.FromResult(probe.LastSucces);
    /// <summary>
    /// Always true, whatever StateInfos or a patched IsActive hold.
    /// </summary>
    public Task<bool> IsActive() => Task.FromResult(true);

    public Task<DateTime> GetNextLaunch() =>
        probe.PassException is { } e ? Task.FromException<DateTime>(e) : Task.FromResult(probe.NextLaunch);

    public Task Execute(CancellationToken stoppingToken) => probe.Job(stoppingToken);

    public Task SetLastSucces(DateTime lastSucces)
    {
        probe.LastSucces = lastSucces;
        return Task.CompletedTask;
    }

    public Task ExceptionCatched(Exception exception)
    {
        probe.Catched = exception;
        // Every caught exception sets Critical, which GetErrorStatus returns afterwards.
        probe.ErrorStatus = EErrorStatus.Critical;
        return Task.CompletedTask;
    }
}

public static class TestHost
{
    /// <summary>
    /// Joins the classes as the example does, on Kestrel at 127.0.0.1, and waits for the worker's first pass.
    /// </summary>
    public static async Task<WebApplication> Start(BotProbe probe, Type[]? retryTypes = null, Dictionary<string, string>? defaultTags = null)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 makes the OS pick a free port; app.Urls then holds the real address the API test
        // uses.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(probe);
        // Null arguments become empty lists so the manager gets no extra retry types or default
        // tags.
        builder.Services.AddSingleton<IManagerBotService>(new ManagerBotService(retryTypes ?? [], defaultTags ?? []));
        builder.Services.AddScoped<TestBot>();
        builder.Services.AddHostedService<BotWorker<TestBot>>();
        // The application part is named so the library's controller is found although the test
        // runner is the entry assembly.
        builder.Services.AddControllers().AddApplicationPart(typeof(BotWorkerController).Assembly);
        builder.Services.AddHttpClient().RegisterBotApiHelper();

        var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();
        // Returns only once the bot has received its first patch, so tests begin after the
        // worker's first pass has started.
        await Until(() => !probe.Patches.IsEmpty);
        return app;
    }

    /// <summary>
    /// Single throws if the host has no BotWorker&lt;TestBot&gt; or more than one.
    /// </summary>
    public static BotWorker<TestBot> Worker(this WebApplication app) =>
        app.Services.GetServices<IHostedService>().OfType<BotWorker<TestBot>>().Single();

    public static IManagerBotService Manager(this WebApplication app) =>
        app.Services.GetRequiredService<IManagerBotService>();

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
        // fails the test instead of passing silently.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
