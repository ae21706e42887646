/*
 * Contract for the registry of this instance's workers, served by BotWorkerController. The tests
 * expect every method taking an id to throw KeyNotFoundException for an unknown id.
 */
using BotWorker.Abstractions.IModels;
using BotWorker.Models.Dto;

namespace BotWorker.Abstractions.IServices
{
    public interface IManagerBotService
    {
        Task Register(IBotWorker botWorker);
        Task<IEnumerable<BotStateMin>> GetBots();
        Task<BotStateMin> GetBot(string id);
        Task<IEnumerable<BotDisplayInfos>> GetDisplayInfos();
        Task<BotDisplayInfos> GetDisplayInfos(string id);
        Task<IEnumerable<BotStateInfos>> GetStateInfos();
        Task<BotStateInfos> GetStateInfos(string id);
        Task PatchBot(string id, BotPatchData botdata);
        Task ExcuteOnce(string id);
        Task KillCurrentTask(string id);
    }
}
