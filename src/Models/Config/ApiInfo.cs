namespace BotWorker.Models.Config
{
    /// <summary>
    /// One back end driven by BotWorkerApiHelper, with the state of its last call.
    /// </summary>
    public class ApiInfo
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public bool HasError { get; set; }
        public Exception? LastException { get; set; }
    }
}
