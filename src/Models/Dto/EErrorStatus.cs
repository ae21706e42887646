/*
 * Error levels; CommunicationError marks a back end that could not be reached.
 */
namespace BotWorker.Models.Dto
{
    public enum EErrorStatus
    {
        NoError,
        NonBlocking,
        Critical,
        CommunicationError
    }
}
