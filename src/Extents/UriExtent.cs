using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;


namespace BotWorker.Extents
{
    public static class UriExtent
    {
        public static Uri Combine(this Uri uri, Dictionary<string, string>? queryParams, params string[] pathElements)
        {
            var pathEles = new List<string>() { uri.LocalPath.Trim('/') };
            foreach (var ele in pathElements)
                pathEles.Add(Uri.EscapeDataString(ele.Trim('/')));
            var query = "";
            // An empty dictionary still appends a lone "?".
            if (queryParams != null)
            {
                var paramElements = queryParams.Select(q => q.Key + "=" + HttpUtility.UrlEncode(q.Value));
                query = "?" + string.Join("&", paramElements);
            }
            return new Uri(new Uri(uri.Scheme + "://" + uri.Authority), string.Join("/", pathEles) + query);
        }
        public static Uri Combine(this Uri uri, params string[] pathElements) =>
            uri.Combine(null, pathElements);
    }
}
