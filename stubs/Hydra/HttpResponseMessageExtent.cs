// Stand-in for Hydra, the maker's HTTP helper library: only what BotWorkerApiHelper calls.
using System.Net.Http.Json;

namespace Hydra.Http.Extents;

public static class HttpResponseMessageExtent
{
    /// <summary>
    /// Reads the body as JSON with the web defaults, as ASP.NET writes it.
    /// </summary>
    public static async Task<T> ReadJsonContent<T>(this HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<T>())!;

    public static Task<string> ReadContentAsString(this HttpResponseMessage response) =>
        response.Content.ReadAsStringAsync();
}
