// Stand-in for Hydra, the maker's HTTP helper library: only what BotWorkerApiHelper calls.
using System.Net.Http.Json;

namespace Hydra.Http.Body;

/// <summary>
/// A request body sent as JSON, with the web defaults.
/// </summary>
public class JsonBody
{
    public object? Data { get; set; }

    internal HttpContent ToContent() => JsonContent.Create(Data);
}
