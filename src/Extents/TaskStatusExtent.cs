/*
 * Reports whether a task is still in progress: any status other than not yet started, cancelled,
 * faulted or completed counts as working.
 */
namespace BotWorker.Extents
{
    public static class TaskStatusExtent
    {
        public static bool IsWorking(this Task task)
        {

            switch (task.Status)
            {
                case TaskStatus.Created:
                case TaskStatus.Canceled:
                case TaskStatus.Faulted:
                case TaskStatus.RanToCompletion:
                    return false;
                // WaitingForActivation, WaitingToRun, Running and WaitingForChildrenToComplete
                // land here.
                default:
                    return true;
            }

        }
    }
}
