/*
 * Worker run states; Running is reported while a pass executes.
 */
namespace BotWorker.Models.Dto
{
    public enum ERunningStatus
    {
        Running,
        Disable,
        Waiting,
        Initialized,
        Stopped
    }
}
