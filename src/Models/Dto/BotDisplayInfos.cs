/*
 * Name and tags the manager reports for one worker identifier.
 */
namespace BotWorker.Models.Dto
{
    public class BotDisplayInfos
    {
        public string Identifier { get; set; } = "";
        public string? Name { get; set; }
        public Dictionary<string, string>? Tags { get; set; }
    }
}
