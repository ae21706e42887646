/*
 * Keeps the set of registered bot workers and answers queries and commands on them by identifier.
 * Register adds a worker under a semaphore and hands it the configured retry exception types. The
 * list methods snapshot the set with ToArray, and the id methods scan it with FirstOrDefault.
 * Every id lookup throws KeyNotFoundException when no worker matches. Display infos get the
 * default tags merged in, and run or kill requests are skipped when the worker's running status
 * already matches the request.
 */
using BotWorker.Abstractions.IModels;
using BotWorker.Abstractions.IServices;
using BotWorker.Extents;
using BotWorker.Models.Dto;

namespace BotWorker
{
    public class ManagerBotService : IManagerBotService
    {
        /// <summary>
        /// Exception types handed to each worker on registration; when null, an empty array is
        /// passed instead.
        /// </summary>
        private Type[] _typeRetryExceptions;
        /// <summary>
        /// Tags merged into each worker's display tags by GetDisplayInfos(id).
        /// </summary>
        private Dictionary<string, string> _defaultTags;

        /// <summary>
        /// Uniqueness follows the worker's own equality, not its Identifier, so two workers with
        /// the same id can both be stored and id lookups return the first match.
        /// </summary>
        private readonly HashSet<IBotWorker> _botWorkers;
        /// <summary>
        /// Lets only one Register at a time modify the set.
        /// </summary>
        private readonly SemaphoreSlim _hashSetBotworkerSemaphore;
        public ManagerBotService(Type[] typeRetryExceptions, Dictionary<string, string> defaultTags)
        {
            _typeRetryExceptions = typeRetryExceptions;
            _defaultTags = defaultTags;

            this._botWorkers = new HashSet<IBotWorker>();
            this._hashSetBotworkerSemaphore = new SemaphoreSlim(1, 1);
        }
        public async Task Register(IBotWorker botWorker)
        {
            await _hashSetBotworkerSemaphore.WaitAsync();

            _botWorkers.Add(botWorker);
            // Runs even when Add found the worker already present, so a repeat registration passes
            // the exception types again.
            botWorker.AddTypeRetryException(_typeRetryExceptions ?? []);

            _hashSetBotworkerSemaphore.Release();

        }

        public async Task<IEnumerable<BotStateMin>> GetBots()
        {
            List<BotStateMin> botStateMins = [];
            // ToArray takes a snapshot, so the awaits inside the loop do not iterate the live set.
            foreach (var botWorker in this._botWorkers.ToArray())
            {
                botStateMins.Add(await botWorker.GetBotStateMin());
            }
            return botStateMins;
        }

        public async Task<IEnumerable<BotDisplayInfos>> GetDisplayInfos()
        {
            List<BotDisplayInfos> botDisplayInfos = [];
            foreach (var botWorker in this._botWorkers.ToArray())
            {
                // Goes back through the id lookup so each entry gets the default tags merged in;
                // with duplicate ids, each of those entries shows the first match.
                botDisplayInfos.Add(await GetDisplayInfos(botWorker.Identifier));
            }

            return botDisplayInfos;
        }

        public async Task<BotDisplayInfos> GetDisplayInfos(string id)
        {
            BotDisplayInfos botDisplayInfos = await (this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found")).GetBotDisplayInfos();

            // Guarantees MergeLeft is called on a non-null tag collection.
            botDisplayInfos.Tags ??= [];

            botDisplayInfos.Tags = botDisplayInfos.Tags.MergeLeft(this._defaultTags);

            return botDisplayInfos;
        }

        public async Task<IEnumerable<BotStateInfos>> GetStateInfos()
        {
            var botStateInfos = new List<BotStateInfos>();
            foreach (var botWorker in this._botWorkers.ToArray())
            {
                botStateInfos.Add(await botWorker.GetBotStateInfosAsync());
            }

            return botStateInfos;
        }

        public async Task<BotStateInfos> GetStateInfos(string id)
        {
            var bw = this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found");

            return await bw.GetBotStateInfosAsync();
        }

        public async Task PatchBot(string id, BotPatchData botdata)
        {
            var bw = this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found");

            await bw.Patch(botdata);
        }

        public async Task ExcuteOnce(string id)
        {
            var botWorker = this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found");

            // A worker already Running is left alone, so a second execution is not started on top
            // of the current one.
            if (await botWorker.GetRunningStatus() == ERunningStatus.Running)
                return;

            botWorker.ExcuteOnce();
        }

        public async Task KillCurrentTask(string id)
        {
            var botWorker = this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found");

            // A Stopped worker is skipped; any other status gets the kill request.
            if (await botWorker.GetRunningStatus() == ERunningStatus.Stopped)
                return;

            botWorker.KillCurrentTask();
        }

        public async Task<BotStateMin> GetBot(string id)
        {
            // Same lookup as the other id methods, returning only the minimal state.
            return await (this._botWorkers.FirstOrDefault(bw => bw.Identifier == id) ?? throw new KeyNotFoundException("BotWorker " + id + " not found")).GetBotStateMin();
        }

    }

}
