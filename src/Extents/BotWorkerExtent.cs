/*
 * Extension methods that turn an IBotWorker into the DTOs the manager returns: a minimal state,
 * display info and full state info. Both state builders copy the worker's identifier and error
 * status and await its running status, so each call reads the worker's current values.
 */
using BotWorker.Abstractions.IModels;
using BotWorker.Models.Dto;
 
namespace BotWorker.Extents
{
    public static class BotWorkerExtent
    {
        public static async Task<BotStateMin> GetBotStateMin(this IBotWorker botWorker)
        {
            BotStateMin botStateMin = new BotStateMin();
            botStateMin.BotId = botWorker.Identifier;
            botStateMin.ErrorStatus = botWorker.ErrorStatus;
            botStateMin.RunningStatus = await botWorker.GetRunningStatus();

            return botStateMin;
        }

        public static Task<BotDisplayInfos> GetBotDisplayInfos(this IBotWorker botWorker)
        {
            // Nothing is awaited here. Tags may come back null, and ManagerBotService replaces
            // null with an empty collection before merging defaults.
            return Task.FromResult(new BotDisplayInfos
            {
                Identifier = botWorker.Identifier,
                Name = botWorker.DisplayName,
                Tags = botWorker.Tags
            });
        }

        public static async Task<BotStateInfos> GetBotStateInfosAsync(this IBotWorker botWorker)
        {
            // Starts from the worker's own state infos, then overwrites the id, error and running
            // fields with the worker's current values.
            var stateInfos = botWorker.GetBotStateInfos();
            stateInfos.BotId = botWorker.Identifier; 
            stateInfos.ErrorStatus = botWorker.ErrorStatus;
            stateInfos.RunningStatus = await botWorker.GetRunningStatus();

            return stateInfos;
        }
    }
}
