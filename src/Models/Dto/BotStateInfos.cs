/*
 * Worker summary plus exception details and its bot's active flag.
 */
namespace BotWorker.Models.Dto
{
    public class BotStateInfos : BotStateMin
    {
        public string? ExceptionDetails { get; set; }
        public bool IsActive { get; set; }
    }
}
