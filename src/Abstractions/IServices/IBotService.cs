using BotWorker.Models.Dto;

namespace BotWorker.Abstractions.IServices
{
    /// <summary>
    /// The bot that a BotWorker runs, implemented by the library's caller. The worker creates it
    /// anew in a scope on each pass.
    /// </summary>
    public interface IBotService
    {
        IEnumerable<Type> TypeRetryExceptions { get; }
        string DisplayName { get; }
        Dictionary<string, string> Tags { get; }
        Task<BotStateInfos> GetBotStateInfos();
        Task Patch(BotPatchData patchData);
        Task<EErrorStatus> GetErrorStatus();
        Task<DateTime?> GetLastSucces();
        Task<bool> IsActive();
        Task<DateTime> GetNextLaunch();
        Task Execute(CancellationToken stoppingToken);
        Task SetLastSucces(DateTime lastSucces);
        Task ExceptionCatched(Exception exception);
    }
}
