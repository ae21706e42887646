using System.Diagnostics;
using BotWorker.Abstractions.Extents;
using BotWorker.Abstractions.IModels;
using BotWorker.Abstractions.IServices;
using BotWorker.Attributes;
using BotWorker.Extents;
using BotWorker.Models;
using BotWorker.Models.Dto;

namespace BotWorker;

/// <summary>
/// Hosted worker for one bot service T. It loops until the host stops, asking T for state and next
/// launch on each pass and running T's job when the launch time has passed.
/// </summary>
public class BotWorker<T>(
        IServiceProvider serviceProvider,
        ILogger<BotWorker<T>> logger,
        IManagerBotService managerBotService)
    : BackgroundService, IBotWorker<T>
    where T : IBotService
{
    //Time refresh bot infos 
    private readonly TimeSpan RefreshBotInfoTime = TimeSpan.FromMinutes(5);
    private readonly TimeSpan ErrorTime = TimeSpan.FromMinutes(5);

    private readonly SemaphoreSlim _cancelationSemaphore = new(1, 1);

    //Bot informations _________________________________________________________________________________________________

    //true bot is activ id false we dont work
    private bool _isActive = true;

    //Date for the next launch of the task
    private DateTime _nextLaunch = DateTime.MaxValue;

    //Last success datetime
    private DateTime? _lastSucces = null;

    /*Waiting duration for the next check, it is adjusted according to the maximum waiting time, and whether the last
     * bot start has been completed or a task is currently underway*/
    private TimeSpan _waitingTime = TimeSpan.FromMinutes(1);

    //Current task working
    private Task? _workload;

    //Current bot task
    private Task? _bot;
    private readonly object _botLock = new();

    //Cancellation token for kill the task if canceled
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationToken _stoppingToken;

    //Log and infos persisted
    private BotStateInfos? _botStateInfos;

    //Liste des exception pour lesquelle le bot peut tenter d'executer la tache en cas d'erreur ( passé a critique )
    private readonly HashSet<Type> _typesExceptions = new();

    //Patch data 
    private BotPatchData _patchDataCache = new();
    private readonly SemaphoreSlim _patchSemaphoreSlim = new(1, 1);

    public EErrorStatus ErrorStatus { get; set; }


    /// <summary>
    /// Gives an identifier for bot. Uniq code per instance per type
    /// </summary>
    public virtual string Identifier => typeof(T).GetFullGenericName() + "_" + BotWorkerVariables.InstanceIdentifier;


    /// <summary>
    /// Define the display name of the bot 
    /// </summary>
    public string DisplayName { get; private set; }


    /// <summary>
    /// Define the links for the Services implemented by IManagerService
    /// </summary>
    public Dictionary<string, string> Tags { get; private set; }


    //______________________________________________________________________________________________________________________
    //Interface
    //______________________________________________________________________________________________________________________

    /// <summary>
    /// Get running status 
    /// </summary>
    /// <returns></returns>
    public virtual async Task<ERunningStatus> GetRunningStatus()
    {
        return await Task.Run(() =>
        {
            if (_workload?.IsWorking() == true)
                return ERunningStatus.Running;
            if (!_isActive)
                return ERunningStatus.Disable;
            if (_workload == null)
                return ERunningStatus.Waiting;

            return ERunningStatus.Initialized;
        });
    }

    /// <summary>
    /// Execute the bot 
    /// </summary>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stoppingToken = stoppingToken;
        try
        {
            var criticalRetry = 0;

            await Initialize();
            while (!stoppingToken.IsCancellationRequested)
            {
                var canLaunchTask = DateTime.UtcNow >= _nextLaunch;
                try
                {
                    // A fresh StartBot pass is only created when there is no pass yet or the
                    // previous one is no longer awaiting. A pass still in progress, for example
                    // one started by ExcuteOnce, is awaited again instead of being run twice.
                    lock (_botLock)
                        if (_bot == null || _bot.Status != TaskStatus.WaitingForActivation)
                            _bot = StartBot(canLaunchTask, GetCancelationToken());

                    await _bot;
                    // The retry counter resets after any pass that completes, so only consecutive
                    // failures count toward the limit.
                    criticalRetry = 0;
                }
                catch (TaskCanceledException e)
                {
                    logger.Log(LogLevel.Warning, e, $"Task {typeof(T).Name} canceled");
                }
                catch (Exception e)
                {
                    //Test if exception is in the retry list 
                    if (IsRetryException(e) && criticalRetry <= 5)
                    {
                        criticalRetry += 1;
                        logger.Log(LogLevel.Error, e, $"Error retry worker {typeof(T).Name}, count retry : {criticalRetry}");
                        ErrorStatus = EErrorStatus.NonBlocking;
                        await Task.Delay(ErrorTime, stoppingToken);
                    }
                    else
                    {
                        logger.Log(LogLevel.Critical, e, $"Critical worker {typeof(T).Name}");
                        ErrorStatus = EErrorStatus.Critical;
                        // A critical error sets _isActive to false, but the next StartBot pass
                        // reads IsActive() from the service again. Whether the worker really stays
                        // stopped depends on what the service returns.
                        _isActive = false;

                        // A failure can come before StartBot has read any state, so the object is
                        // created here to hold the exception details.
                        _botStateInfos ??= new BotStateInfos();

                        _botStateInfos.ExceptionDetails = e.Message + "\n" + e.StackTrace;
                        _botStateInfos.IsActive = false;
                    }
                }

                await Task.Delay(_waitingTime, stoppingToken);
            }
        }
        catch (TaskCanceledException)
        {
            // The job token was already cancelled when the host stopped. The cancellation is
            // rethrown so the host still sees the stop.
            KillCurrentTask();
            throw;
        }
    }
    
    /// <summary>
    /// Matching uses IsAssignableTo, so registering a base type also makes every derived exception
    /// retryable.
    /// </summary>
    private bool IsRetryException(Exception ex) => _typesExceptions.Any(type => ex.GetType().IsAssignableTo(type));

    /// <summary>
    /// Implementation of the workload for the bot worker, modifically calculting awaiting time, data about the bot and start
    /// the bot when LaunchTime is over 
    /// </summary>
    /// <param name="canLaunchTask"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    private async Task StartBot(bool canLaunchTask, CancellationToken stoppingToken)
    {
        // The scope lives for one pass, so T and its scoped dependencies are created again on
        // every check and released at its end.
        using var scope = serviceProvider.CreateScope();

        //Set technical informations
        var botService = scope.ServiceProvider.GetService<T>()!;

        // Types go into a set, so adding the same types again on each pass leaves no duplicates.
        AddTypeRetryException(botService.TypeRetryExceptions);

        // Only the first non-null display name and tags are kept. Later changes in the service are
        // ignored.
        DisplayName ??= botService.DisplayName;
        Tags ??= botService.Tags;
        _botStateInfos = await botService.GetBotStateInfos();

        // Patches queued through Patch are handed over on the next pass, and the cache is emptied
        // at the same moment.
        await botService.Patch(GetPatchData());

        ErrorStatus = await botService.GetErrorStatus();
        // The in-memory last success takes priority once set, so the service is only asked while
        // it is still null.
        _lastSucces ??= await botService.GetLastSucces();
        _isActive = await botService.IsActive();


        //Set current task with work load if it is the time to start
        if (_isActive && canLaunchTask)
        {
            // When a workload is already running, it is awaited instead of started a second time.
            if (await GetRunningStatus() != ERunningStatus.Running)
                _workload = WorkLoad(botService, stoppingToken);

            await _workload;
            _botStateInfos = await botService.GetBotStateInfos();
        }


        _nextLaunch = await botService.GetNextLaunch();
        _waitingTime = DefineMaxWaitingTime();
    }

    /// <summary>
    /// Execute the bot with techinical informations
    /// </summary>
    /// <param name="botService"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    private async Task WorkLoad(T botService, CancellationToken stoppingToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            //Technical informations for log 
            var launchTime = DateTime.UtcNow;

            logger.Log(LogLevel.Information, $"Task {typeof(T).Name} starting at {launchTime}");
            await botService.Execute(stoppingToken);
            await botService.SetLastSucces(launchTime);

            _lastSucces = launchTime;

            logger.Log(LogLevel.Information,
                $"Task {typeof(T).Name} finish at {DateTime.UtcNow}, duration : {stopwatch.Elapsed}");
        }
        catch (Exception ex)
        {
            logger.Log(LogLevel.Error, ex, $"Task {typeof(T).Name} error, duration : {stopwatch.Elapsed}");

            // Clearing _bot makes the loop create a new StartBot pass instead of awaiting the
            // faulted one.
            _bot = null;
            await botService.ExceptionCatched(ex);
            ErrorStatus = await botService.GetErrorStatus();

            _botStateInfos = await botService.GetBotStateInfos();
            // Job errors are handled here and are not rethrown, so they never reach the retry
            // logic in ExecuteAsync. The delay waits out the error period before the next pass.
            await Task.Delay(ErrorTime, stoppingToken);
        }
    }


    /// <summary>
    /// Configure IManageBotService, update informations about the worker 
    /// </summary>
    /// <returns></returns>
    private async Task Initialize()
    {
        logger.Log(LogLevel.Information, $"Initialize BotWorker {typeof(T).Name}");
        await managerBotService.Register(this);
    }

    /// <summary>
    /// Define a waiting time for the bot
    /// </summary>
    /// <returns></returns>
    private TimeSpan DefineMaxWaitingTime()
    {
        // Do not launch 
        if (!_isActive) return RefreshBotInfoTime;


        // A launch time in the past gives a 1 second wait, so the loop soon comes back and runs
        // the overdue job.
        var nextLaunch = _nextLaunch >= DateTime.UtcNow
            ? _nextLaunch - DateTime.UtcNow
            : TimeSpan.FromSeconds(1);

        // The wait is capped at RefreshBotInfoTime so state is refreshed at least every 5 minutes.
        // For example, a launch 2 hours away waits 5 minutes, and one 30 seconds away waits 30
        // seconds.
        if (nextLaunch > RefreshBotInfoTime)
            nextLaunch = RefreshBotInfoTime;

        return nextLaunch;
    }

    //______________________________________________________________________________________________________________________
    //Patch and queries
    //______________________________________________________________________________________________________________________

    /// <summary>
    /// Run the worker once outside the queue
    /// </summary>
    public Task ExcuteOnce()
    {
        // This uses the same guard as the main loop, so an on-demand run joins a pass that is
        // still in progress rather than racing it.
        lock (_botLock)
        {
            if (_bot == null || _bot.Status != TaskStatus.WaitingForActivation)
                _bot = StartBot(true, GetCancelationToken());

            return _bot;
        }
    }
    
    /// <summary>
    /// Return a cancelation token for stop future task 
    /// </summary>
    /// <returns></returns>
    private CancellationToken GetCancelationToken()
    {
        _cancelationSemaphore.Wait();
        // One source is shared by every pass until KillCurrentTask cancels it. After that, the
        // next call creates a new one, so later passes are not cancelled. It is linked to the host's
        // stopping token, so a running job does not outlive the host.
        _cancellationTokenSource ??= CancellationTokenSource.CreateLinkedTokenSource(_stoppingToken);

        var token = _cancellationTokenSource.Token;
        _cancelationSemaphore.Release();
        return token;
    }

    /// <summary>
    /// Kill the current task if it working 
    /// </summary>
    public void KillCurrentTask()
    {
        _cancelationSemaphore.Wait();
        _cancellationTokenSource?.Cancel();
        // Dropping the cancelled source means the next GetCancelationToken call returns a token
        // that is still live.
        _cancellationTokenSource = null;
        _cancelationSemaphore.Release();
    }

    /// <summary>
    /// Update the bot , config will be persisted in initialize and never in normal run
    /// </summary>
    /// <param name="patchData"></param>
    /// <returns></returns>
    public async Task Patch(BotPatchData patchData)
    {
        //Update non persisted infos, persisted if will be during initialize
        //Update service
        await _patchSemaphoreSlim.WaitAsync();

        // Null fields in a patch keep the cached value, so patches sent before the next pass merge
        // field by field, with the last non-null value winning.
        _patchDataCache.IsActive = patchData.IsActive ?? _patchDataCache.IsActive;
        _patchDataCache.CronExpression = patchData.CronExpression ?? _patchDataCache.CronExpression;
        _patchDataCache.WaitingTime = patchData.WaitingTime ?? _patchDataCache.WaitingTime;
        _patchDataCache.FailCount = patchData.FailCount ?? _patchDataCache.FailCount;
        _patchDataCache.MaxRelance = patchData.MaxRelance ?? _patchDataCache.MaxRelance;
        _patchDataCache.MetaDataJson = patchData.MetaDataJson ?? _patchDataCache.MetaDataJson;
        _patchDataCache.LastSucces = patchData.LastSucces ?? _patchDataCache.LastSucces;

        _patchSemaphoreSlim.Release();
    }

    /// <summary>
    /// Retuped the patch data and clean cache
    /// </summary>
    /// <returns></returns>
    private BotPatchData GetPatchData()
    {
        _patchSemaphoreSlim.Wait();
        // The old cache instance is handed out and replaced under the lock, so a patch that
        // arrives later goes into the new cache and is not lost.
        var data = _patchDataCache;
        _patchDataCache = new BotPatchData();
        _patchSemaphoreSlim.Release();

        return data;
    }

    /// <summary>
    /// Retuned bot informations
    /// </summary>
    /// <returns></returns>
    public BotStateInfos? GetBotStateInfos()
    {
        return _botStateInfos;
    }
    
    public void AddTypeRetryException(IEnumerable<Type> types)
    {
        foreach (var type in types)
        {
            _typesExceptions.Add(type);
        }
    }
}
