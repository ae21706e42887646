using BotWorker.Models.Dto;

namespace BotWorker.Abstractions.IModels
{
    /// <summary>
    /// A hosted worker as the manager sees it, whatever bot service it runs.
    /// </summary>
    public interface IBotWorker
    {
        string Identifier { get; }
        string DisplayName { get; }
        Dictionary<string, string> Tags { get; }
        EErrorStatus ErrorStatus { get; }
        Task<ERunningStatus> GetRunningStatus();
        BotStateInfos? GetBotStateInfos();
        void AddTypeRetryException(IEnumerable<Type> types);
        Task Patch(BotPatchData patchData);
        Task ExcuteOnce();
        void KillCurrentTask();
    }

    public interface IBotWorker<T> : IBotWorker
    {
    }
}
