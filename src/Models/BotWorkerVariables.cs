namespace BotWorker.Models
{
    public static class BotWorkerVariables
    {
        /// <summary>
        /// Names this running instance in the workers' identifiers.
        /// </summary>
        public static readonly string InstanceIdentifier = Environment.MachineName;
    }
}
