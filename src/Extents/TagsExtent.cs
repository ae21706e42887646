/*
 * Merges two string dictionaries into a new one, keeping left's value on any key clash.
 */
using System.Collections.Generic;
using System.Linq;

namespace BotWorker.Extents
{
    public static class TagsExtent
    {
        internal static Dictionary<string, string> MergeLeft(this Dictionary<string, string> left, Dictionary<string, string>? right)
        {
            var merged = new Dictionary<string, string>(left);

            // A null right adds nothing, so the result is then a copy of left.
            foreach (var key in right?.Keys.Where(key => !left.ContainsKey(key)) ?? [])
            {
                merged.Add(key, right![key]);
            }

            return merged;
        }
    }
}
