/*
 * Runs a sample bot whose Execute waits three seconds, cancellable through the worker's token,
 * then logs a running count. Active flag, waiting time, last success and error status are static,
 * so a patch, success or caught exception recorded by one instance is what the next instance
 * reports. SetLastSucces also clears the error status, and ExceptionCatched always marks it
 * NonBlocking.
 */
using BotWorker.Abstractions.IServices;
using BotWorker.Models.Dto;

namespace Example;

/// <summary>
/// A bot that waits a few seconds on each run. The worker creates it anew in a scope on each
/// pass, so its state lives in static fields.
/// </summary>
public class ExampleBot(ILogger<ExampleBot> logger) : IBotService
{
    private static int _runCount;
    private static bool _isActive = true;
    private static TimeSpan _waitingTime = TimeSpan.FromSeconds(30);
    private static DateTime? _lastSucces;
    private static EErrorStatus _errorStatus;

    public IEnumerable<Type> TypeRetryExceptions => [typeof(HttpRequestException)];
    public string DisplayName => "Example bot";
    public Dictionary<string, string> Tags => new() { ["kind"] = "tick" };

    public Task<BotStateInfos> GetBotStateInfos() =>
        Task.FromResult(new BotStateInfos { IsActive = _isActive });

    public Task Patch(BotPatchData patchData)
    {
        _isActive = patchData.IsActive ?? _isActive;
        // Only IsActive and WaitingTime are taken from a patch; the other patch fields are ignored
        // by this bot.
        _waitingTime = patchData.WaitingTime ?? _waitingTime;
        return Task.CompletedTask;
    }

    public Task<EErrorStatus> GetErrorStatus() => Task.FromResult(_errorStatus);
    public Task<DateTime?> GetLastSucces() => Task.FromResult(_lastSucces);
    public Task<bool> IsActive() => Task.FromResult(_isActive);
    /// <summary>
    /// Before any success this is DateTime.MinValue plus 30 seconds, a time long past, so the first
    /// run is due at once.
    /// </summary>
    public Task<DateTime> GetNextLaunch() => Task.FromResult((_lastSucces ?? DateTime.MinValue) + _waitingTime);

    public async Task Execute(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
        // The increment is atomic, so two instances sharing the static count cannot lose a run.
        logger.LogInformation("Example bot run {Count}", Interlocked.Increment(ref _runCount));
    }

    public Task SetLastSucces(DateTime lastSucces)
    {
        _lastSucces = lastSucces;
        _errorStatus = EErrorStatus.NoError;
        return Task.CompletedTask;
    }

    public Task ExceptionCatched(Exception exception)
    {
        _errorStatus = EErrorStatus.NonBlocking;
        return Task.CompletedTask;
    }
}
