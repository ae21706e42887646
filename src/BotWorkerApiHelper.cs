/*
 * Acts as a client for one or more remote bot-worker HTTP APIs, each described by an ApiInfo
 * holding its base Url, Name, ApiKey and error fields. Registered ApiInfos are polled in parallel
 * for bot lists, display infos and state infos. Each answer records which ApiInfo reported each
 * bot id. The per-bot calls (single fetch, patch, execute once, kill task, force start, reset,
 * force stop) find their target API through that record, so a listing call must have returned the
 * bot first. Failures are not thrown: they are written onto the ApiInfo's HasError and
 * LastException and read back through GetError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BotWorker.Models.Config;
using BotWorker.Models.Dto;
using Hydra.Http;
using Hydra.Http.Body;
using Hydra.Http.Extents;
using BotWorker.Extents;

namespace BotWorker;

public class BotWorkerApiHelper
{
    /// <summary>
    /// Shared client that sends every request; it is supplied by the caller and never disposed
    /// here.
    /// </summary>
    private HttpClient httpClient;
    
    /// <summary>
    /// APIs queried by the parameterless listing calls; an entry the set already considers equal is
    /// not added twice.
    /// </summary>
    readonly HashSet<ApiInfo> _apiInfos;
    
    /// <summary>
    /// Maps a bot id to the ApiInfo that last listed it; when two APIs report the same id,
    /// whichever answer is processed last wins. Entries are only added or overwritten, never
    /// removed, including by ClearApiInfos or RemoveApi.
    /// </summary>
    readonly ConcurrentDictionary<string,ApiInfo> _identifierApiInfos;

    public BotWorkerApiHelper(HttpClient httpClient)
    {
        this.httpClient = httpClient;
        _apiInfos = [];
        _identifierApiInfos = [];
    }

    /// <summary>
    /// Base address for all calls. Each caller extends it with more segments, e.g. the state call
    /// for bot b1 combines Url, api, BotWorker, StateInfos and b1. This runs before any try block,
    /// so a Url that Uri cannot parse throws straight to the caller.
    /// </summary>
    Uri GetBotWorkerUri(ApiInfo apiInfo)
    {
        return new Uri(apiInfo.Url).Combine("api","BotWorker");
    }

    /// <summary>
    /// Reports an API's error state by Name rather than by instance, returning the exception
    /// instead of throwing it.
    /// </summary>
    public Exception? GetError(string apiInfoName)
    {
        // Linear search over the registered set; with duplicate Names, whichever entry the set
        // yields first is used.
        var apiInfo = _apiInfos.FirstOrDefault(a=>a.Name==apiInfoName);
        if(apiInfo == null)
        {
            // An unknown name is returned as an exception object, so callers must tell it apart
            // from a real communication error.
            return new KeyNotFoundException($"ApiInfo {apiInfoName} introuvable");
        }
        // A stale LastException from an earlier failure is hidden once a later call has cleared
        // HasError.
        if(!apiInfo.HasError)
        {
            return null;
        }
        return apiInfo.LastException;
    }
    #region Register

    public void RegisterApi(ApiInfo apiInfo)
    {
        _apiInfos.Add(apiInfo);
    }
    public void RemoveApi(ApiInfo apiInfo)
    {
        _apiInfos.Remove(apiInfo);
    }
    /// <summary>
    /// Only the registered set is emptied; bot ids already mapped in _identifierApiInfos still
    /// resolve to their ApiInfo.
    /// </summary>
    public void ClearApiInfos()
    {
        _apiInfos.Clear();
    }
    #endregion

    #region GetBots

    public async Task<IEnumerable<BotStateMin>> GetBots()
    {
        return await GetBots(_apiInfos);
    }
    /// <summary>
    /// Starts one request per API before awaiting any of them, so the calls overlap. An empty
    /// sequence yields an empty result.
    /// </summary>
    public async Task<IEnumerable<BotStateMin>> GetBots(IEnumerable<ApiInfo> apiInfos)
    {
        List<Task<IEnumerable<BotStateMin>>> tasks =[];
        foreach(var apiInfo in apiInfos)
        {
            tasks.Add(GetBots(apiInfo));
        }

        // Every per-API task catches its own exceptions inside its try block, so WhenAll only
        // faults when something before that block throws, such as building the Uri.
        await Task.WhenAll(tasks);
        // Safe to read Result here because all tasks have completed; the flattened order follows
        // the order of apiInfos.
        return tasks.SelectMany(t=>t.Result);
    }

    /// <summary>
    /// On any failure a single placeholder entry stands in for the whole API. Its BotId is the
    /// API's Name and it is marked CommunicationError and Disable, so the caller still sees one row
    /// per unreachable API.
    /// </summary>
    private async Task<IEnumerable<BotStateMin>> GetBots(ApiInfo apiInfo)
    {
        var url = GetBotWorkerUri(apiInfo);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            // A non-success status becomes an exception built from status code and reason phrase,
            // so GetError can report it.
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new Exception($"Code {respons.StatusCode} : {respons.ReasonPhrase}");
                // The placeholder is not added to _identifierApiInfos, so per-bot calls with the
                // API's Name as id fail the lookup unless a real bot uses that id.
                return [new BotStateMin{BotId = apiInfo.Name, ErrorStatus = EErrorStatus.CommunicationError, RunningStatus = ERunningStatus.Disable}];
            }
            // Cleared before the body is parsed; a deserialization failure afterwards sets it
            // again in the catch.
            apiInfo.HasError = false;
            var botStateMins = await respons.ReadJsonContent<List<BotStateMin>>();
            foreach(var bot in botStateMins)
            {
                // Registers each returned bot so the per-bot methods can route to this API later.
                _identifierApiInfos[bot.BotId] = apiInfo;
            }
            return botStateMins;
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return [new BotStateMin{BotId = apiInfo.Name, ErrorStatus = EErrorStatus.CommunicationError, RunningStatus = ERunningStatus.Disable}];
        }
    }

    /// <summary>
    /// Requires that a listing call has already mapped id; otherwise the dictionary indexer throws
    /// KeyNotFoundException before any request is sent. Returns null on HTTP or transport failure,
    /// after recording the error on the ApiInfo.
    /// </summary>
    public async Task<BotStateMin?> GetBot(string id)
    {
        var apiInfo = _identifierApiInfos[id];
        var url = GetBotWorkerUri(apiInfo).Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new Exception($"Code {respons.StatusCode} : {respons.ReasonPhrase}");
                return null;
            }
            apiInfo.HasError = false;
            return await respons.ReadJsonContent<BotStateMin>();
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return null;
        }
    }
    #endregion

    #region GetBotDisplayInfos

    public async Task<IEnumerable<BotDisplayInfos>> GetBotDisplayInfos()
    {
        return await GetBotDisplayInfos(_apiInfos);
    }
    /// <summary>
    /// Same parallel fan-out as GetBots; a failing API contributes no rows instead of a
    /// placeholder.
    /// </summary>
    public async Task<IEnumerable<BotDisplayInfos>> GetBotDisplayInfos(IEnumerable<ApiInfo> apiInfos)
    {
        List<Task<IEnumerable<BotDisplayInfos>>> tasks =[];
        tasks.AddRange(apiInfos.Select(GetBotDisplayInfos));

        await Task.WhenAll(tasks);
        return tasks.SelectMany(t=>t.Result);
    }

    /// <summary>
    /// Requests the DisplayInfos segment. A non-success status returns an empty list and leaves
    /// HasError and LastException unchanged; only thrown exceptions are recorded.
    /// </summary>
    private async Task<IEnumerable<BotDisplayInfos>> GetBotDisplayInfos(ApiInfo apiInfo)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("DisplayInfos");

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                return [];
            }
            var botDisplayInfos = await respons.ReadJsonContent<IEnumerable<BotDisplayInfos>>();
            foreach(var bot in botDisplayInfos)
            {
                // Display infos key bots by Identifier, while state lists use BotId; both feed the
                // same map.
                _identifierApiInfos[bot.Identifier] = apiInfo;
            }
            return botDisplayInfos;
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return [];
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException if id was never listed by any API.
    /// </summary>
    public async Task<BotDisplayInfos?> GetBotDisplayInfos(string id)
    {
        return await GetBotDisplayInfos(_identifierApiInfos[id],id);
    }
    /// <summary>
    /// A non-success status returns null without touching the error fields; exceptions set them.
    /// </summary>
    private async Task<BotDisplayInfos?> GetBotDisplayInfos(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("DisplayInfos",id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                return null;
            }
            return await respons.ReadJsonContent<BotDisplayInfos>();
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return null;
        }
    }
    #endregion

    #region GetBotStateInfos

    public async Task<IEnumerable<BotStateInfos>> GetBotStateInfos()
    {
        return await GetBotStateInfos(_apiInfos);
    }
    /// <summary>
    /// Same parallel fan-out as the other listing calls, with StateInfos results.
    /// </summary>
    public async Task<IEnumerable<BotStateInfos>> GetBotStateInfos(IEnumerable<ApiInfo> apiInfos)
    {
        List<Task<IEnumerable<BotStateInfos>>> tasks =[];
        tasks.AddRange(apiInfos.Select(GetBotStateInfos));

        await Task.WhenAll(tasks);
        return tasks.SelectMany(t=>t.Result);
    }

    /// <summary>
    /// Like the display-info fetch: non-success gives an empty list without recording an error,
    /// exceptions are recorded.
    /// </summary>
    private async Task<IEnumerable<BotStateInfos>> GetBotStateInfos(ApiInfo apiInfo)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("StateInfos");

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                return [];
            }
            var botStateInfos = await respons.ReadJsonContent<IEnumerable<BotStateInfos>>();
            foreach(var bot in botStateInfos)
            {
                // Keyed by BotId, so an id seen here can be used by every per-bot method.
                _identifierApiInfos[bot.BotId] = apiInfo;
            }
            return botStateInfos;
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return [];
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException if id was never listed by any API.
    /// </summary>
    public async Task<BotStateInfos?> GetBotStateInfos(string id)
    {
        return await GetBotStateInfos(_identifierApiInfos[id],id);
    }
    /// <summary>
    /// Fetches one bot's state; non-success returns null without touching the error fields.
    /// </summary>
    private async Task<BotStateInfos?> GetBotStateInfos(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("StateInfos",id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Get)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                return null;
            }
            return await respons.ReadJsonContent<BotStateInfos>();
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
            return null;
        }
    }
    #endregion
    #region Patch
    /// <summary>
    /// Sends botdata as a JSON body in a PATCH to the bot's own path. Nothing is returned, so
    /// success or failure is visible only through GetError on the owning API.
    /// </summary>
    public async Task PatchBot(string id, BotPatchData botdata)
    {
        await PatchBot(_identifierApiInfos[id],id,botdata);
    }
    /// <summary>
    /// A success leaves HasError as it was, so an earlier error stays reported until a listing or
    /// GetBot call clears it.
    /// </summary>
    private async Task PatchBot(ApiInfo apiInfo,string id, BotPatchData botdata)
    {
        var url = GetBotWorkerUri(apiInfo).Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        })
        .SetBody(new JsonBody(){Data = botdata});
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                // The exception message is the response body text rather than the status code,
                // unlike the GET methods.
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }
    /// <summary>
    /// PATCH with no body to the ExcuteOnce segment followed by id. Errors are recorded on the
    /// ApiInfo and never thrown, except the KeyNotFoundException for an unmapped id.
    /// </summary>
    public async Task ExcuteOnceBot(string id)
    {
        await ExcuteOnceBot(_identifierApiInfos[id],id);
    }
    private async Task ExcuteOnceBot(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("ExcuteOnce").Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }

    /// <summary>
    /// PATCH with no body to the KillCurrentTask segment followed by id. Error handling is the same
    /// as the other command calls.
    /// </summary>
    public async Task KillCurrentTaskBot(string id)
    {
        await KillCurrentTaskBot(_identifierApiInfos[id],id);
    }
    private async Task KillCurrentTaskBot(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("KillCurrentTask").Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }

    /// <summary>
    /// PATCH with no body to the ForceStart segment followed by id. Errors land on the ApiInfo.
    /// </summary>
    public async Task ForceStartBot(string id)
    {
        await ForceStartBot(_identifierApiInfos[id],id);
    }
    private async Task ForceStartBot(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("ForceStart").Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }

    /// <summary>
    /// PATCH with no body to the Reset segment followed by id. Errors land on the ApiInfo.
    /// </summary>
    public async Task ResetBot(string id)
    {
        await ResetBot(_identifierApiInfos[id],id);
    }
    private async Task ResetBot(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("Reset").Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }

    /// <summary>
    /// PATCH with no body to the ForceStop segment followed by id. Errors land on the ApiInfo, and
    /// a success does not clear HasError.
    /// </summary>
    public async Task ForceStopBot(string id)
    {
        await ForceStopBot(_identifierApiInfos[id],id);
    }
    private async Task ForceStopBot(ApiInfo apiInfo,string id)
    {
        var url = GetBotWorkerUri(apiInfo).Combine("ForceStop").Combine(id);

        var requestBuilder = new RequestBuilder()
        .SetUrl(url.ToString())
        .SetMethod(HttpMethod.Patch)
        .SetHeaders(new Dictionary<string,object>
        {
            {"Token",apiInfo.ApiKey}
        });
        try
        {
            var req = await requestBuilder.Build();
            var respons = await httpClient.SendAsync(req);
            if(!respons.IsSuccessStatusCode)
            {
                apiInfo.HasError = true;
                apiInfo.LastException = new HttpRequestException(await respons.ReadContentAsString());
            }
        }
        catch(Exception e)
        {
            apiInfo.HasError =true;
            apiInfo.LastException = e;
        }
    }
    #endregion
}
