namespace BotWorker.Models.Dto
{
    /// <summary>
    /// A change for a worker's bot; a null field leaves that value as it is.
    /// </summary>
    public class BotPatchData
    {
        public bool? IsActive { get; set; }
        public string? CronExpression { get; set; }
        public TimeSpan? WaitingTime { get; set; }
        public int? FailCount { get; set; }
        public int? MaxRelance { get; set; }
        public string? MetaDataJson { get; set; }
        public DateTime? LastSucces { get; set; }
    }
}
