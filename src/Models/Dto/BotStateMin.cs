/*
 * Minimal worker state that GetBots lists: identifier, error and running status.
 */
namespace BotWorker.Models.Dto
{
    public class BotStateMin
    {
        public string BotId { get; set; } = "";
        public EErrorStatus ErrorStatus { get; set; }
        public ERunningStatus RunningStatus { get; set; }
    }
}
