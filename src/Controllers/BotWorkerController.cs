/*
 * Exposes the manager over HTTP under api/BotWorker. GET routes return summaries, display infos or
 * state infos for all workers or for one id, and PATCH routes change a bot, start a pass now or
 * cancel the running one. Each action only forwards to the injected manager, and an unknown id
 * comes back as the filter's 404 with the exception message.
 */
using BotWorker.Abstractions.IServices;
using BotWorker.Attributes;
using BotWorker.Models.Dto;
using Microsoft.AspNetCore.Mvc;

namespace BotWorker.Controllers
{
    /// <summary>
    /// The routes that BotWorkerApiHelper calls, served by the manager of this instance.
    /// </summary>
    [ApiController]
    [Route("api/BotWorker")]
    [KeyNotFoundFilter]
    public class BotWorkerController(IManagerBotService managerBotService) : ControllerBase
    {
        [HttpGet]
        public Task<IEnumerable<BotStateMin>> GetBots() => managerBotService.GetBots();

        /// <summary>
        /// The literal DisplayInfos and StateInfos segments outrank this {id} template, so those
        /// two words never reach GetBot as ids.
        /// </summary>
        [HttpGet("{id}")]
        public Task<BotStateMin> GetBot(string id) => managerBotService.GetBot(id);

        [HttpGet("DisplayInfos")]
        public Task<IEnumerable<BotDisplayInfos>> GetDisplayInfos() => managerBotService.GetDisplayInfos();

        [HttpGet("DisplayInfos/{id}")]
        public Task<BotDisplayInfos> GetDisplayInfos(string id) => managerBotService.GetDisplayInfos(id);

        [HttpGet("StateInfos")]
        public Task<IEnumerable<BotStateInfos>> GetStateInfos() => managerBotService.GetStateInfos();

        [HttpGet("StateInfos/{id}")]
        public Task<BotStateInfos> GetStateInfos(string id) => managerBotService.GetStateInfos(id);

        /// <summary>
        /// Under ApiController, id binds from the route and botdata from the JSON body.
        /// </summary>
        [HttpPatch("{id}")]
        public Task PatchBot(string id, BotPatchData botdata) => managerBotService.PatchBot(id, botdata);

        [HttpPatch("ExcuteOnce/{id}")]
        public Task ExcuteOnce(string id) => managerBotService.ExcuteOnce(id);

        [HttpPatch("KillCurrentTask/{id}")]
        public Task KillCurrentTask(string id) => managerBotService.KillCurrentTask(id);
    }
}
